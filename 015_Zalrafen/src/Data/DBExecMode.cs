/*
 * Two execution modes: run only on request, or run immediately.
 */
namespace Zalrafen.Data
{    
	public enum DBExecMode
	{
        OnRequestOnly = 0, 
		Immediate = 1
	}     
}

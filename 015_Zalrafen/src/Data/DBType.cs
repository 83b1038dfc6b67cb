/*
 * Database provider kinds numbered from one, so zero matches none.
 */
namespace Zalrafen.Data
{
	public enum DBType 
	{ 
		ODBC = 1, 
		SQL = 2, 
		OleDB = 3, 
		Oracle = 4,
		MySQL = 5
	}
}

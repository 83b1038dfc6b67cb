/*
 * Two face winding orders; no member is zero, so default(FaceCreationMode) is unnamed.
 */
namespace Zalrafen.Import
{
	public enum FaceCreationMode
	{
		Clockwise=1,
		CounterClockwise=2,
	}
}

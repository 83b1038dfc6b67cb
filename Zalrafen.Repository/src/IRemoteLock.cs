namespace Zalrafen.Repository
{
  /// <summary>
  /// Token a remote repository hands out from Lock; the client passes it back with every
  /// locked call and to Unlock.
  /// </summary>
  public interface IRemoteLock
  {
  }
}

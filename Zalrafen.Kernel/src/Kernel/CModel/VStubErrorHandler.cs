namespace Zalrafen.Kernel.CModel {
	/// <summary>
	/// Weight of a message the remoting stub check reports (see VStubErrorEventArgs).
	/// </summary>
	public enum VStubErrorLevel {
		Info,
		Warning,
		Error,
	}

	/// <summary>
	/// Receives the messages of VRemotingStubGenerator.Check; setting Cancel stops the run.
	/// </summary>
	public delegate void VStubErrorHandler (object sender, VStubErrorEventArgs e);
}

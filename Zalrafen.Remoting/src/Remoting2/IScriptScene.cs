namespace Zalrafen.Remoting2
{
	/// <summary>
	/// A scene as the scripts of a scene see it (the Scene property of a script): its files, its
	/// externals and ports, and the scenes it loads and puts into its ports.
	/// </summary>
	public interface IScriptScene
	{
		string[] GetFiles(DataPool pool);
		string WorkingDirectory { get; }
		string GetAbsoluteFilePath(DataPool pool, string relativePoolPath);
		/// <summary>The cluster clock.</summary>
		ulong Now { get; }

		IScriptScene LoadScene(string identity, bool loadAsync, bool useAvailableInMemory);
		void ReleaseScene(IScriptScene scene, bool releaseAsync);
		IScriptScene[] GetLoadedScenes();
		float GetLoadValidateProgress(IScriptScene scene, out SceneStatus sceneStatus);

		SceneInfo GetSceneInfo();
		SceneStatus GetSceneStatus();
		PortInfo[] GetPorts();
		int GetExternals(out string[] names, out ExternalType[] types);
		int GetExternals(out string[] names, out ExternalType[] types, out string[][] attrKeys, out object[][] attrValues);

		void Get(string[] properties, out object[] values);
		object Get(string property);
		void Set(string[] properties, object[] values, string[] methods, int[] args);
		void Invoke(string[] methods, int[] args);
		void Invoke(string method, int arg);
		void Invoke(string method);

		IScriptScene GetScene(int port);
		void SetScene(int port, IScriptScene scene);
		bool GetPortActive(int port);
		void SetPortActive(int port, bool active);
		bool GetPort(out IScriptScene scene, out int port);
	}
}

/// <summary>
/// Lazily builds one shared engine, logging an error if init fails; DestroyEngine disposes of it so
/// the next GetInstance builds a new one.
/// </summary>
public class ChessEngine
{
	private static CSharpCChessEngine.IEngineApi engine;

	private ChessEngine()
	{
	}

	public static CSharpCChessEngine.IEngineApi GetInstance()
	{
		if (engine == null)
		{
			engine = new CSharpCChessEngine.EngineApi();
			if (!engine.init())
			{
				UnityEngine.Debug.LogError("Engine init fail");
			}
		}
		return engine;
	}

	public static void DestroyEngine()
	{
		if (engine != null)
		{
			engine.dispose();
			engine = null;
		}
	}
}

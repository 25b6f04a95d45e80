/// <summary>
/// Delegate for a logged-in event that carries one string value.
/// </summary>
public delegate void LoggedInEventHandler(string value);

/// <summary>
/// Parameterless void callback signature for team change notifications.
/// </summary>
public delegate void OnTeamChanged();

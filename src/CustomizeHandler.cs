/// <summary>
/// Callback that receives the Customizer it concerns.
/// </summary>
public delegate void CustomizeHandler (Customizer customizer);

/// <summary>
/// Has no payload, so listeners must look up the respawned player themselves.
/// </summary>
public delegate void RespawnHandler();

/* para ser chamado quando o jogador reespawna */

public enum NetPlayerState
{
    playing,
    /// <summary>
    /// está conversando no chat
    /// </summary>
    chatting,
    /// <summary>
    /// está editando seu personagem
    /// </summary>
    customizing,
    /// <summary>
    /// está editando o mapa
    /// </summary>
    designing,
    /// <summary>
    /// other covers any state not listed above.
    /// </summary>
    other
}

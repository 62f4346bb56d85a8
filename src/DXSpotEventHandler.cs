namespace RCFserver
{
    /// <summary>
    /// Handler signature for DX spot events.
    /// </summary>
    public delegate void DXSpotEventHandler(object sender, DXSpotEventArgs e);
}

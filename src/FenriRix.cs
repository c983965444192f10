namespace FenriRix
{
    /// <summary>
    /// Handlers receive the raising object as sender plus TeldenexChangedEventArgs describing the
    /// change.
    /// </summary>
    public delegate void TeldenexChangedEventHandler(object sender, TeldenexChangedEventArgs args);
}

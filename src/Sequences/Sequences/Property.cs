namespace Ixtarex.Sequences
{
    public delegate void PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e);
}

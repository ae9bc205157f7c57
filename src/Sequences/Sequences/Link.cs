namespace Ixtarex.Sequences
{
    public delegate void LinkEventHandler(object sender, LinkEventArgs e);
}

namespace Ixtarex.Sequences
{
    public delegate void InstanceEventHandler(object sender, InstanceEventArgs e);
}

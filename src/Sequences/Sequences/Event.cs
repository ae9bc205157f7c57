namespace Ixtarex.Sequences
{
	public delegate void EventTriggeredEventHandler(object sender, EventTriggeredEventArgs e);
}

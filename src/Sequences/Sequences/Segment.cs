namespace Ixtarex.Sequences
{
}

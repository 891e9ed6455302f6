namespace ObdeTec
{
}

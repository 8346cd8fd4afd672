/// <summary>
/// Holds one found agent entry, shown in lists by its Text.
/// </summary>
sealed class AgentHit
{
    public string Kind;
    public string Key;
    public string Text;
    public int PreviousStart;

    public override string ToString() { return Text; }
}

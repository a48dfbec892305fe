namespace Jalmevik;

/// <summary>
/// Settings of one Broker action; NeedInit = false skips OnLoad and OnUnload around it.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ActionConfigAttribute : Attribute
{
    public bool NeedInit { get; set; } = true;
}

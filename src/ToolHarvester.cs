/// <summary>
/// A harvesting tool.
/// </summary>
public class ToolHarvester : FieldTool
{
}

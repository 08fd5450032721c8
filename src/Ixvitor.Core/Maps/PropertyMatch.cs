namespace Ixvitor.Core.Maps;

/// <summary>A node custom property a tag asks for; written as the maps page's edit box reads it back.</summary>
public sealed record PropertyMatch(string Name, string Value)
{
    /// <summary>
    /// Same "Name = Value" shape the maps page's edit box reads back, so text compared against it
    /// must use this form.
    /// </summary>
    public override string ToString() => $"{Name} = {Value}";
}

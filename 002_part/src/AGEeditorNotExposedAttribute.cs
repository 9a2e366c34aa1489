using System;

/// <summary>
/// Marks a public field of a control that the editor must not show; it is set by code only.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class AGEeditorNotExposedAttribute : Attribute
{
}

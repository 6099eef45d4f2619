/*
 * Class-only attribute carrying an alias string that is set once through its constructor.
 */
using System;

namespace VELTETRA.Meta;

[AttributeUsage(AttributeTargets.Class)]
public class LogAliasAttribute : Attribute
{
    public string Alias { get; }
    public LogAliasAttribute(string alias)
    {
        Alias = alias;
    }
}

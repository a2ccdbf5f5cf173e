namespace Ixroto.Application;

/// <summary>
/// The server refused a call under a business rule (for example a plan's pharmacy limit). Code is
/// the rule's machine name ("slot_limit", "plan_limit", ...); Message is the text for the user.
/// </summary>
public sealed class ApiRuleException : Exception
{
    public ApiRuleException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

namespace Ixroto.Owner.Android;

/// <summary>
/// Итог самопроверки подключения: успех, адрес бэка и пройденные шаги.
/// </summary>
public sealed record SelfTestResult(bool Ok, string Host, IReadOnlyList<SelfTestStep> Steps);

/// <summary>
/// Пункт самопроверки: пункт, да/нет, справка с подробностями.
/// </summary>
public sealed record SelfTestStep(string Title, bool? Ok, string Detail);

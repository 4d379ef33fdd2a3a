namespace WeldaNor.Domain;

/// <summary>
///     Raised when an operation would put a sales lot into a state the business rules
///     forbid -- for example pricing a lot whose weights and totals do not reconcile.
///     The message is user-facing: the view layer shows it as-is.
/// </summary>
public sealed class BusinessRuleException(string message) : Exception(message);

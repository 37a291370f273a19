// Stand-in for the Elladex.ErrorHandling platform package (not to be had): the called members only.
namespace Elladex.ErrorHandling.Exceptions;

/// <summary>Компания заморожена на время переноса: запись отложена.</summary>
public sealed class TenantFrozenException(Guid companyId)
    : Exception($"Компания {companyId} заморожена на время переноса")
{
    public Guid CompanyId { get; } = companyId;
}

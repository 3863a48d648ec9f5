namespace Optimizer.Licensing;

public enum LicensePlan
{
    Pro,
    Monthly,
    Yearly,
    Lifetime
}

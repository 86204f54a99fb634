/*
 * Who acts on a health finding: nobody, Zalvoza itself, or the user.
 */
namespace Zalvoza.Core.Health;

public enum HealthAction
{
    None,
    ZalvozaCanFix,
    UserMustDo,
}

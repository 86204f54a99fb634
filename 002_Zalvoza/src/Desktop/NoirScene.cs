/*
 * Four named constants numbered zero to three in order, so the default value equals Lantern.
 */
namespace Zalvoza.Desktop;

public enum NoirScene
{
    Lantern,
    Chalk,
    Bags,
    Lens,
}

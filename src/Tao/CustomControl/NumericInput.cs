/*
 * Two numeric input modes: whole numbers only, or decimals.
 */
namespace Tao.CustomControl
{
    public enum NumericInput { Numbers, Decimal }
}

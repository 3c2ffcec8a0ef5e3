/*
 * Numbers the wolf variants 1 to 6, alternating standard and gray at 0, 1 and 2 stars, with None
 * as 0.
 */
namespace Wolfborn.Wolves
{
    public enum WolfType
    {
        None = 0,
        Companion_Standard_0Star = 1,
        Companion_Gray_0Star = 2,
        Companion_Standard_1Star = 3,
        Companion_Gray_1Star = 4,
        Companion_Standard_2Star = 5,
        Companion_Gray_2Star = 6,
    }
}

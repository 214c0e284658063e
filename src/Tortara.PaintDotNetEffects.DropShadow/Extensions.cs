/*
 * Reports whether no row of a mask array has been allocated; an empty array counts as all null.
 */
namespace Tortara.PaintDotNetEffects.DropShadow
{
    internal static class Extensions
    {

        public static bool AllNull(this BitMask[] source)
        {
            foreach (var item in source)
            {
                if (!item.IsNull)
                {
                    return false;
                }

            }
            return true;
        }
    }
}

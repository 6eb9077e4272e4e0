/*
 * Picks a plural form of a localized resource string by count and formats the count into it. A
 * count of 0 uses name_zero, 1 uses name_one, 2 to 4 use name_few, and anything else, negatives
 * included, uses name_other. A form that is missing falls back to name_other.
 */
using lanvozo.Properties;
using R = lanvozo.Properties.ResourceStrings;
using System;

namespace lanvozo
{
    static class PluralHelper
    {
        public static string getPluralString(string propertyName, int count)
        {
            string defValue;
            try
            {
                // The _other form is read first because it is the fallback for every count.
                defValue = R.ResourceManager.GetString(propertyName + "_other");
            }
            catch (Exception)
            {
                return null;
            }

            string zero = null;
            try
            {
                zero = R.ResourceManager.GetString(propertyName + "_zero");
            }
            catch (Exception)
            {
                // Ignored
            }

            string one = null;
            try
            {
                one = R.ResourceManager.GetString(propertyName + "_one");
            }
            catch (Exception)
            {
                // Ignored
            }

            string few = null;
            try
            {
                few = R.ResourceManager.GetString(propertyName + "_few");
            }
            catch (Exception)
            {
                // Ignored
            }

            string res = null;
            if (count == 0)
            {
                res = zero;
            }
            else if (count == 1)
            {
                res = one;
            }
            else if (count > 1 && count < 5)
            {
                res = few;
            }

            if (res == null)
            {
                res = defValue;
            }

            // The chosen text is a format string with {0} for the count; for example, count 3 with
            // a _few value of "{0} items" gives "3 items".
            return string.Format(res, count);
        }
    }
}

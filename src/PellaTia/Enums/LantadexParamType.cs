/*
 * Input parameter kinds: text, numeric, date-time, combo box, checkbox.
 */
using System;

namespace PellaTia
{
    public enum LantadexParamType
    {
        Text,
        Numeric,
        DateTime,
        Combobox,
        Checkbox
    }
}

/*
 * Lists PLC brands, each with a DescriptionAttribute holding its display name.
 */
using System.ComponentModel;

namespace WCS.Core;

public enum PLCType
{
    [Description("西门子")]
    Siemens = 1,
    [Description("三菱")]
    Mitsubishi = 2,
    [Description("欧姆龙")]
    Omron = 3
}

/// <summary>
/// Numeric constants that the rest of the module reads by index. Indices the code never reads hold 0.
/// </summary>
internal static class ConstantTable
{
    // 33 and 34 (interface register ids), 35 (the interface's USB vendor id), 115 to 117 and 119 (firmware
    // text banks and offsets), 122 (extension device types) and 125 (outdoor bank) are not known: placeholders.
    private static readonly int[] _values =
    {
        /*   0 */ -4, 1, 0, 2, 4, 0x102, 0x101, 0x80, 0x23, 0x100,
        /*  10 */ 10, 3, 6, 7, 0, 0, 255, 0, 0x91, 0,
        /*  20 */ 0, 0, 0x6432, 69, 11, 8, 19, 0, 0, 0,
        /*  30 */ 0xA0, 0, ':', 0xC5, 0x30, 0, -1, 0x98, 0x9C, 0x9D,
        /*  40 */ 0x111, 0x112, 0x2A, 0x2B, 0x2D, 0x2E, 0x2F, 0x2C, 0x21, 0x20,
        /*  50 */ 0x100E0, 0x100E1, 0x100E2, 0x100E3, 0x100E4, 0x100E5, 0x100EF, 0x100EC, 0x100ED, 0x100EA,
        /*  60 */ 0x100EB, 0x100EE, 0x7E, 0x10000, 0xFE, 0x1000000, 100, 0xFFFFFF, 23, 0,
        /*  70 */ -2, -3, -5, 300, 0, 0, 0, 0, 0, 0,
        /*  80 */ 0, 0, 0, 0, 0, 200, 70, 75, 80, 39,
        /*  90 */ 0x17B5, -1, 0x100E0, 0x100E1, 0x100E2, 0x100E3, 0x100E4, 0x100E5, 0x100EF, 0x100EC,
        /* 100 */ 0x100ED, 0x100EA, 0x100EB, 0x100EE, 5, 9, 25, 26, 0x97, 0x3200,
        /* 110 */ 0x6E00, 0x100FF, 0x200FF, 0x600FF, 0x800FF, 0x0100, 0x40, 0x0200, 57, 0x41,
        /* 120 */ 0xCF01, 0x99, 50, 0x1D, 0, 0xCF02, 13
    };

    internal static int GetValue(int index)
    {
        return _values[index];
    }
}

namespace DaliCommunicationModule
{
    internal static class MemoryBankConverter
    {
        /// <summary>
        /// Sub-banks of this bank are numbered 0x64NN; DALI-2 ("Busu") devices hold them as bank NN, 0xNN00.
        /// </summary>
        private const byte SUB_MEMORY_BANK_CONTAINER = 0x64;

        /// <summary>
        /// Converts a memory bank number between its sub-bank form 0x64NN and its DALI-2 form 0xNN00
        /// (toBusu true: to the DALI-2 form). Other numbers, and every number of a device that
        /// supports sub memory banks, stay as they are, so converting there and back gives the
        /// caller's number again.
        /// </summary>
        internal static ushort ConvertMemorybankNumber(ushort memoryBank, bool toBusu, bool supportsSubMemoryBanks)
        {
            byte high = (byte)(memoryBank >> 8);
            byte low = (byte)(memoryBank & 0xFF);

            if (supportsSubMemoryBanks)
                return memoryBank;

            if (toBusu && high == SUB_MEMORY_BANK_CONTAINER && low != 0)
                return (ushort)(low << 8);

            if (!toBusu && high != 0 && low == 0)
                return (ushort)(SUB_MEMORY_BANK_CONTAINER << 8 | high);

            return memoryBank;
        }
    }
}

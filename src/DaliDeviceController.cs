using System.Collections.Generic;
using System.Linq;
using DaliCommunicationModule;
using DraviRix.Dali;

// ReSharper disable once CheckNamespace
internal class DaliDeviceController : MemoryBankModule {
	private readonly List<CommLayerBase> _comm;
	private byte? _dtr1;
	private byte? _dtr2;
	private byte? _dtr;
	private byte? _shortAddress;

	/// <summary>
	/// The list is kept by reference, not copied.
	/// </summary>
	internal DaliDeviceController(List<CommLayerBase> handlers) {
		_comm = handlers;
	}

	/// <summary>
	/// This command reads a device configuration memory-bank from the control gear
	/// </summary>
	/// <param name="shortAddress">address of ControlGear device</param>
	/// <param name="memoryBank">selects one of the configuration memory banks within the control gear</param>
	/// <param name="address">address within memory bank</param>
	/// <param name="nrOfBytes">number of reads</param>
	/// <returns>
	/// communication data object (data bytes read, result)
	/// </returns>
	public CommunicationData ReadMemoryBank(byte shortAddress, ushort memoryBank, byte address, byte nrOfBytes) {

        var result = EnableMemoryTransfer(shortAddress, memoryBank, address);

		var communicationData = new CommunicationData();

		// On failure the caller still gets nrOfBytes zero bytes, so the array length always
		// matches the request.
		if (result != DaliResults.OK) {
			communicationData.Data = new byte[nrOfBytes];
			communicationData.Result = DaliResultHelper.GetResultsEnum(result);
			return communicationData;
		}

		var readData = new byte[nrOfBytes];
		var data = new byte();

		// This throws if no handler reports Detected.
		var daliCommunicationModule = _comm.First(x => x.Detected);

		// Reading stops at the first failed read. Later slots stay zero, and Result holds that
		// failure.
		for (var i = 0; (i < nrOfBytes) && (result == DaliResults.OK); i++) {
			var daliObject = new Dali_READ_MEMORY_LOCATION();
			result = daliCommunicationModule.QueryDevice(shortAddress, daliObject, ref data);
			// The shared data byte is stored even when the read fails, so a failed slot can repeat
			// the previous byte.
			readData[i] = data;
		}

		communicationData.Data = readData;
		communicationData.Result = DaliResultHelper.GetResultsEnum(result);

		return communicationData;
	}

	/// <summary>
	/// This function will write data into a memory bank as specified in the
	/// memory banks DALI-2 part devices.
	/// </summary>
	/// <param name="shortAddress">short address of device</param>
	/// <param name="memoryBank">which bank to modify</param>
	/// <param name="address">starting offset</param>
	/// <param name="data">array of bytes to be written</param>
	/// <returns>
	/// communication data object (data bytes written, result)
	/// </returns>
	public CommunicationData WriteMemorybank(byte shortAddress, ushort memoryBank, byte address, byte[] data) {
        var result = EnableMemoryTransfer(shortAddress, memoryBank, address);
        var communicationData = new CommunicationData { Data = data };

		if (result != DaliResults.OK) {
			communicationData.Result = DaliResultHelper.GetResultsEnum(result);
			return communicationData;
		}

        var daliCommunicationModule = _comm.First(x => x.Detected);

        IDaliObject daliObject = new Dali_ENABLE_WRITE_MEMORY();
        var results = daliCommunicationModule.SendCommand(shortAddress, daliObject, (byte) 0);

		// Location writes start only after the enable command succeeds.
		if (results == DaliResults.OK) {
			for (var i = 0; (i < data.Length) && (results == DaliResults.OK); i++)
			{
				var dataByte = data[i];
				daliObject = new Dali_WRITE_MEMORY_LOCATION();
				results = daliCommunicationModule.SendCommand(shortAddress, daliObject, dataByte);
			}
		}

		// Writing stops at the first failed byte, so Result holds the enable command's or that
		// byte's failure, or OK. Data echoes the input array unchanged.
		communicationData.Result = DaliResultHelper.GetResultsEnum(results);
		return communicationData;
	}

	/// <summary>
	/// Forgets the remembered data transfer register values so they are sent again.
	/// </summary>
	public void ResetDataTransferRegister() {
		_dtr = null;
		_dtr1 = null;
		_dtr2 = null;
	}

	/// <summary>
	/// This function is used to write Data Transfer registers and BankSelector to use after write or read operations.
	/// </summary>
	/// <param name="shortAddress">short address on the bus</param>
	/// <param name="memoryBank">memory bank to use</param>
	/// <param name="address">offset to use</param>
	private DaliResults EnableMemoryTransfer(byte shortAddress, ushort memoryBank, byte address) {
		var result = DaliResults.OK;
		IDaliObject daliObject;

		byte memBankLow = (byte)(memoryBank & 0xFF);
		var memBankHigh = (byte)(memoryBank >> 8);
		var addressLow = address;

		// Every register is sent while any cached value is unknown, such as after construction or
		// ResetDataTransferRegister. The device address is cached with them.
		var send = _dtr1 == null || _dtr2 == null || _dtr == null || _shortAddress == null;
		// DTR1 carries the high byte of the bank. It is resent when that byte or the device
		// changes, or when the new offset is not above the cached one. Example: bank 0x0102 gives
		// high 0x01 and low 0x02.
		var sendDtr1 = send || _dtr1 != memBankHigh || _dtr >= addressLow || _shortAddress != shortAddress;
		// DTR2 carries the low byte of the bank. It goes out with every DTR1 resend unless the low
		// byte is zero.
		var sendDtr2 = send || _dtr2 != memBankLow || _shortAddress != shortAddress || (sendDtr1 && memBankLow != 0) || (_dtr >= addressLow && memBankLow > 0);

        var daliCommunicationModule = _comm.First(x => x.Detected);

		// DTR1 is written whenever DTR2 is, so the pair always reaches the device together.
		if (sendDtr1 || sendDtr2) {
			_dtr1 = memBankHigh;
			_shortAddress = shortAddress;
			daliObject = new Dali_DATA_TRANSFER_REGISTER_1();
			result = daliCommunicationModule.SendCommand(shortAddress, daliObject, memBankHigh);
		}

		if (sendDtr2) {
			// Each cached value is updated before its command is sent; a failed send forgets
			// them all below.
			if (result == DaliResults.OK) {
				_dtr2 = memBankLow;
				daliObject = new Dali_DATA_TRANSFER_REGISTER_2();
                result = daliCommunicationModule.SendCommand(shortAddress, daliObject, memBankLow);
			}
		}
		// The offset register is always written, and only if every earlier step returned OK.
		if (result == DaliResults.OK) {
			_dtr = addressLow;
			daliObject = new Dali_DATA_TRANSFER_REGISTER();
            result = daliCommunicationModule.SendCommand(shortAddress, daliObject, addressLow);
		}
		// After a failed send the device's registers are unknown, so every register is sent again
		// next time.
		if (result != DaliResults.OK)
			ResetDataTransferRegister();
		return result;
	}
}

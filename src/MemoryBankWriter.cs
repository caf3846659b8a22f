/*
 * Reads identifying details of a DALI bus node through a communication module and stores them on
 * the node: supported DALI version, device types, memory bank type, name, version text, family,
 * sub-family and sub-memory-bank support. ReadNodeDetails sets the order of steps.
 * GetSupportedDaliVersion stores the version on the node's DaliNodeInfo, and the later steps read
 * it back from there. ReadDeviceType fills node.DeviceType, which the identification read then
 * checks. Field offsets and lengths come from the memory banks database, keyed by bank and by the
 * bank version read from the device.
 */
using DaliCommunicationModule;
using DatabaseHandler;
using NetworkLayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Common methods for all device types.
/// </summary>
internal class MemoryBankWriter
{
	#region Enums, Constants, Variants

	/// <summary>
	///     Memory banks addresses
	/// </summary>
	private const ushort MB_207_001 = 0x000CF01;

	private const ushort MB_0 = 0;
	private const ushort MB_110 = 0x6E00;
	private const ushort SUBMB_IDENTIFICATION = 0x6432;
	private const ushort MB_IDENTIFICATION = 0x3200;

	// Version is 1.69
	private const byte MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MAJOR_VERSION = 1;

	private const byte MB_CONTROLS_PRODUCT_IDENTIFICATION_INITIAL_MINOR_VERSION = 69;

	private const byte MB_VERSION_ADDR_MINOR = 0x00;
	private const byte MB_VERSION_ADDR_MAJOR = 0x03;

	// Commission tool properties
	private const byte MB_CONFIGURATION_TOOLING_PROPERTIES_ADDR = 0x00;

	private const byte MB_CONFIGURATION_TOOLING_PROPERTIES_OFFSET = 0x04;
	private const byte MB_CONFIGURATION_TOOLING_PROPERTIES_MAJOR_VERSION_POS = 0x03;
	private const byte MB_CONFIGURATION_TOOLING_PROPERTIES_MINOR_VERSION_POS = 0x00;

	private const int QUERY_DEVICE_TYPE = 0x99;
	private const int QUERY_TYPE_1 = 0x100FF;
	private const int QUERY_TYPE_2 = 0x200FF;
	private const int QUERY_TYPE_6 = 0x600FF;
	private const int QUERY_TYPE_8 = 0x800FF;
	private const int QUERY_VERSION_NUMBER = 0x97;

	private const int DALI_EDITION_2 = 0x02;
	private const int DALI_EDITION_1 = 0x01;

	/// <summary>
	/// Database of memory bank layouts. It answers whether a bank version is supported and gives
	/// the offset and byte count of a named parameter.
	/// </summary>
	private readonly IMemoryBanksDatabaseHandler _memoryBanksDatabaseHandler;

	#endregion Enums, Constants, Variants

	/// <summary>
	///     Initialize task executer
	/// </summary>
	/// <param name="memoryBanksDatabaseHandler"></param>
	public MemoryBankWriter(IMemoryBanksDatabaseHandler memoryBanksDatabaseHandler)
		=> _memoryBanksDatabaseHandler = memoryBanksDatabaseHandler;

	#region Methods

	/// <summary>
	///     Get device type for a dlai node.
	/// </summary>
	/// <param name="node"></param>
	/// <param name="comm"></param>
	internal void ReadNodeDetails(DeviceNode node, IDaliCommunicationModule comm)
	{
		// Get the supported dali information
		GetSupportedDaliVersion(node, comm);

		//Read the device type
		ReadDeviceType(node, comm);

		// Get the identification memorybank
		ushort identificationMemorybank = GetIdentificationMemorybank(node, comm);
		// Runs after GetIdentificationMemorybank, so the bank that actually answered sets the
		// memory bank type. This overrides the type set by GetSupportedDaliVersion, except for
		// nodes at or above the version threshold.
		SetSupportedMemorybankType(node, identificationMemorybank);

		//Get NodeInfo parameters
		if (GetNodeInfoInformationSucceded(node, comm, identificationMemorybank) == false)
		{
			// Fallback path, used when the identification read reports any failure.
			int? supportedDaliVersionMajor = ((DaliNodeInfo)((NetworkNode)node).NodeInfo).SupportedDaliVersionMajor;

			// A null major version makes this lifted comparison false, so no fallback reader runs.
			if (supportedDaliVersionMajor < ConstantTable.GetValue(3))
			{
				//Get the version information
				foreach (var deviceType in node.DeviceType)
				{
					// Each recorded device type, shifted by a table offset, selects one reader.
					// Any other type gets a fixed name and version string from resources. With
					// several types in the list, a reader runs for each of them in list order.
					switch ((int)deviceType - ConstantTable.GetValue(1))
					{
						case 0:
							DeviceInfoReader.ReadDeviceInfo(node, comm);
							break;

						case 1:
							DeviceVersionReader.ReadDeviceVersion(node, comm);
							break;

						case 2:
							DaliDeviceIdentifier.IdentifyDevice(node, comm);
							break;

						case 3:
							DaliNodeInfoLoader.ReadDeviceInfo(node, comm);
							break;

						default:
							((NetworkNode)node).Name = ResourceStrings.GetString(33694);
							node.Version = ResourceStrings.GetString(33673);
							break;
					}
				}
			}
		}

		// Both flags are set whether or not any read succeeded, so the node counts as processed
		// either way.
		node.NameRead = true;
		node.VersionRead = true;
	}

	/// <summary>
	///     Get the supported DALI version
	/// </summary>
	private static void GetSupportedDaliVersion(DeviceNode node, IDaliCommunicationModule comm)
	{
		byte busAddress = ((DaliAddress)((NetworkNode)node).Address).Address;

		// Get Supported DALI version in MAJOR.MINOR format
		CommunicationData comRes = comm.CommandSend(
			busAddress,
			ConstantTable.GetValue(108),
			0);

		// Defaults used when the reply byte is at or below the lower limit and is not the special
		// value.
		int? supportedDaliVersionMajor = ConstantTable.GetValue(1);
		int? supportedDaliVersionMinor = ConstantTable.GetValue(2);
		// The result code is not checked here; a reply with an empty Data array throws
		// IndexOutOfRangeException.
		byte versionNumber = comRes.Data[0];

		// The special value is stored as the major version with a null minor. Other values at or
		// below the limit keep the defaults.
		if (versionNumber <= ConstantTable.GetValue(1) || versionNumber == ConstantTable.GetValue(16))
		{
			if (versionNumber == ConstantTable.GetValue(16))
			{
				supportedDaliVersionMajor = ConstantTable.GetValue(16);
				supportedDaliVersionMinor = null;
			}
		}
		else
		{
			// Any other byte is split in two: the bits left after shifting right by table value 3
			// give the major version, and the bits kept by the mask at table value 11 give the
			// minor.
			supportedDaliVersionMajor = versionNumber >> ConstantTable.GetValue(3);
			supportedDaliVersionMinor = versionNumber & ConstantTable.GetValue(11);
		}

		// These stored values drive GetIdentificationMemorybank, SetSupportedMemorybankType and
		// the fallback check in ReadNodeDetails.
		DaliNodeInfo deviceInfo = (DaliNodeInfo)((NetworkNode)node).NodeInfo;
		deviceInfo.SupportedDaliVersionMajor = supportedDaliVersionMajor;
		deviceInfo.SupportedDaliVersionMinor = supportedDaliVersionMinor;

		((NetworkNode)node).MemorybankType = (MemorybankType)(supportedDaliVersionMajor.Value <= ConstantTable.GetValue(1)
			? ConstantTable.GetValue(1)
			: ConstantTable.GetValue(3));
	}

	/// <summary>
	///     Set the supported memory bank type
	/// </summary>
	/// <param name="node"></param>
	/// <param name="identificationMemorybank"></param>
	private static void SetSupportedMemorybankType(DeviceNode node, ushort identificationMemorybank)
	{
		// Uses a soft cast, unlike the other methods, so a node without DaliNodeInfo keeps its
		// memory bank type unchanged.
		DaliNodeInfo nodeInfo = ((NetworkNode)node).NodeInfo as DaliNodeInfo;

		if (nodeInfo == null)
			return;

		// Nodes at or above the threshold keep the type chosen from the version. A null major
		// compares false and falls through to the bank-based choice.
		if (nodeInfo.SupportedDaliVersionMajor >= ConstantTable.GetValue(3))
			return;

		((NetworkNode)node).MemorybankType = (MemorybankType)(identificationMemorybank == ConstantTable.GetValue(22)
			? ConstantTable.GetValue(1)
			: ConstantTable.GetValue(3));
	}

	/// <summary>
	///     Get the identification memorybank
	/// </summary>
	/// <returns></returns>
	private static ushort GetIdentificationMemorybank(DeviceNode node, IDaliCommunicationModule comm)
	{
		int? supportedDaliVersionMajor = ((DaliNodeInfo)((NetworkNode)node).NodeInfo).SupportedDaliVersionMajor;

		// At or above the version threshold, bank 109 is returned without any bus traffic.
		if (supportedDaliVersionMajor >= ConstantTable.GetValue(3))
			return (ushort)ConstantTable.GetValue(109);

		byte busAddress = ((DaliAddress)((NetworkNode)node).Address).Address;

		// Probes one byte at offset 0. Either Success or the result code equal to table value 3
		// counts as the bank being present.
		var result = comm.Read(busAddress, (ushort)ConstantTable.GetValue(22), 0, 1);

		if ((int)result.Result == ConstantTable.GetValue(3) || result.Result == CommunicationResult.Success)
			return (ushort)ConstantTable.GetValue(22);

		// Bank 109 is tried only when bank 22 did not answer.
		var result2 = comm.Read(busAddress, (ushort)ConstantTable.GetValue(109), 0, 1);

		if ((int)result2.Result == ConstantTable.GetValue(3) || result2.Result == CommunicationResult.Success)
			return (ushort)ConstantTable.GetValue(109);

		// When neither bank answers, bank 22 is assumed.
		return (ushort)ConstantTable.GetValue(22);
	}

	/// <summary>
	///     Read the device type
	/// </summary>
	private void ReadDeviceType(DeviceNode node, IDaliCommunicationModule comm)
	{
		// Every path through this method adds exactly one entry to node.DeviceType.
		CommunicationData res;

		byte busAddress = ((DaliAddress)((NetworkNode)node).Address).Address;

		res = comm.CommandSend(busAddress, ConstantTable.GetValue(121), 0);

		// This result code also changes the node state and records the default type.
		if ((int)res.Result == ConstantTable.GetValue(3))
		{
			((NetworkNode)node).State = (NetworkState)ConstantTable.GetValue(11);
			node.DeviceType.Add((DeviceType)ConstantTable.GetValue(2));
			return;
		}

		// For this result code, the type is decided by probing a memory bank instead of by the
		// reply data.
		if ((int)res.Result == ConstantTable.GetValue(11))
		{
			node.DeviceType.Add(ReadDeviceTypeByMemoryBank(busAddress, comm));
			return;
		}

		// Any reply that is not exactly one byte gives the default type.
		if (res.Data.Length != 1)
		{
			node.DeviceType.Add((DeviceType)ConstantTable.GetValue(2));
			return;
		}

		byte deviceType = res.Data[0];

		// Low values are handled here. Zero triggers a lookup in the identification data, the
		// limit value maps directly, and the rest give the default.
		if (deviceType <= ConstantTable.GetValue(3))
		{
			if (deviceType == 0)
				node.DeviceType.Add(ReadDeviceTypeFromIdentification(busAddress, comm));
			else if (deviceType == ConstantTable.GetValue(3))
				node.DeviceType.Add((DeviceType)ConstantTable.GetValue(3));
			else
				node.DeviceType.Add((DeviceType)ConstantTable.GetValue(2));
			return;
		}

		// Values are taken relative to table value 12. Cases 0, 2 and 3 map straight to a type,
		// while case 1 ends at the default type below.
		switch (deviceType - ConstantTable.GetValue(12))
		{
			case 0:
				node.DeviceType.Add((DeviceType)ConstantTable.GetValue(11));
				return;

			case 2:
				node.DeviceType.Add((DeviceType)ConstantTable.GetValue(13));
				return;

			case 3:
				node.DeviceType.Add((DeviceType)ConstantTable.GetValue(104));
				return;

			case 1:
				break;

			default:
				// A value in the range from table value 122 up to one table step above it maps to
				// a single type.
				if (deviceType >= ConstantTable.GetValue(122) && deviceType - ConstantTable.GetValue(122) <= ConstantTable.GetValue(1))
				{
					node.DeviceType.Add((DeviceType)ConstantTable.GetValue(4));
					return;
				}

				// The special value sends a query for each group, through the address-based
				// overload.
				if (deviceType == ConstantTable.GetValue(16))
				{
					node.DeviceType.Add(ReadDeviceType(busAddress, comm));
					return;
				}
				break;
		}

		node.DeviceType.Add((DeviceType)ConstantTable.GetValue(2));
	}

	/// <summary>
	///     Check the device type by reading a memory bank
	/// </summary>
	/// <param name="address"></param>
	/// <param name="comm"></param>
	/// <returns></returns>
	private static DeviceType ReadDeviceTypeByMemoryBank(byte address, IDaliCommunicationModule comm)
	{
		// A successful one-byte read at offset 0 of bank 110 is taken as proof of the type at
		// table value 11.
		CommunicationData res = comm.Read(address, (ushort)ConstantTable.GetValue(110), 0, 1);

		if (res.Result == CommunicationResult.Success)
			return (DeviceType)ConstantTable.GetValue(11);

		return (DeviceType)ConstantTable.GetValue(2);
	}

	/// <summary>
	///     Convert a device type value read from the device
	/// </summary>
	/// <param name="value"></param>
	/// <returns></returns>
	private static DeviceType ConvertToDeviceType(int value)
	{
		// Only two raw values are recognised; every other value maps to the default type.
		if (value == ConstantTable.GetValue(1))
			return (DeviceType)ConstantTable.GetValue(1);

		if (value == ConstantTable.GetValue(25))
			return (DeviceType)ConstantTable.GetValue(4);

		return (DeviceType)ConstantTable.GetValue(2);
	}

	/// <summary>
	///     Read the device type
	/// </summary>
	/// <param name="address"></param>
	/// <param name="comm"></param>
	/// <returns></returns>
	private static DeviceType ReadDeviceType(byte address, IDaliCommunicationModule comm)
	{
		// All four queries are always sent, but only the first one that succeeds decides the
		// result. The order of the queries therefore sets their priority.
		List<DeviceType> deviceTypes = new List<DeviceType>();

		CommunicationResult discoverCgRes = comm.CommandSend(address, ConstantTable.GetValue(111), 0).Result;

		if (discoverCgRes == CommunicationResult.Success)
		{
			deviceTypes.Add((DeviceType)ConstantTable.GetValue(12));
		}

		CommunicationResult discoverCgRes2 = comm.CommandSend(address, ConstantTable.GetValue(112), 0).Result;

		if (discoverCgRes2 == CommunicationResult.Success)
		{
			deviceTypes.Add((DeviceType)ConstantTable.GetValue(3));
		}

		if (comm.CommandSend(address, ConstantTable.GetValue(113), 0).Result == CommunicationResult.Success)
		{
			deviceTypes.Add((DeviceType)ConstantTable.GetValue(11));
		}

		if (comm.CommandSend(address, ConstantTable.GetValue(114), 0).Result == CommunicationResult.Success)
		{
			deviceTypes.Add((DeviceType)ConstantTable.GetValue(13));
		}

		if (deviceTypes.Any())
		{
			return deviceTypes[0];
		}

		return (DeviceType)ConstantTable.GetValue(2);
	}

	/// <summary>
	/// Common method to get device info from device identification memory bank.
	/// This method handles common props such as fullname, family, sub family,
	/// version and sub memory bank support.
	/// </summary>
	/// <param name="node"></param>
	/// <param name="comm"></param>
	/// <param name="deviceIdentificationMemoryBank"></param>
	/// <returns></returns>
	private bool GetNodeInfoInformationSucceded(DeviceNode node, IDaliCommunicationModule comm, ushort deviceIdentificationMemoryBank)
	{
		CommunicationData response;
		// These defaults stay in place, and are written to the node, when the reads that would set
		// them fail or are skipped.
		int versionMajor = 0;
		int versionMinor = 0;
		string versionString = string.Empty;

		byte deviceAddress = ((DaliAddress)((NetworkNode)node).Address).Address;

		// Get the version information
		response = comm.Read(deviceAddress, deviceIdentificationMemoryBank, (byte)ConstantTable.GetValue(11), 1);

		if (response.Result != CommunicationResult.Success)
			return false;

		byte identificationMemorybankVersionMajor = response.Data[0];

		response = comm.Read(deviceAddress, deviceIdentificationMemoryBank, 0, 1);

		if (response.Result != CommunicationResult.Success)
			return false;

		byte identificationMemorybankVersionMinor = response.Data[0];

		// When the database has no layout for the version read, the fixed layout 1.(table value
		// 23) is used so that parameter lookups can still find offsets.
		if (_memoryBanksDatabaseHandler.CheckIfMemoryBankIsSupported(deviceIdentificationMemoryBank, identificationMemorybankVersionMajor, identificationMemorybankVersionMinor) == false)
		{
			identificationMemorybankVersionMajor = 1;
			identificationMemorybankVersionMinor = (byte)ConstantTable.GetValue(23);
		}

		// Any failed read below clears this flag, but the remaining reads still run and the node
		// fields are still written.
		bool readingScucceded = true;

		// Reads the major version from bank 0; Data[0] is used even when the read failed.
		response = comm.Read(deviceAddress, MB_0, (byte)ConstantTable.GetValue(105), 1);
		readingScucceded &= response.Result == CommunicationResult.Success;
		versionMajor = response.Data[0];

		// When the bank 0 read fails for a node of the type at table value 4, the version comes
		// from text instead. One byte and then a longer block are read from bank 115, or from bank
		// 117 if the first read of bank 115 fails.
		if (readingScucceded == false && node.DeviceType.Contains((DeviceType)ConstantTable.GetValue(4)))
		{
			readingScucceded = true;
			response = comm.Read(deviceAddress, (ushort)ConstantTable.GetValue(115), (byte)ConstantTable.GetValue(116), 1);
			readingScucceded &= response.Result == CommunicationResult.Success;
			// Encoding.Default is the platform's default encoding, so how non-ASCII bytes decode
			// depends on the runtime.
			versionString = Encoding.Default.GetString(response.Data);

			if (readingScucceded)
			{
				response = comm.Read(deviceAddress, (ushort)ConstantTable.GetValue(115), (byte)ConstantTable.GetValue(119), (byte)ConstantTable.GetValue(24));
				readingScucceded &= response.Result == CommunicationResult.Success;
				versionString += Encoding.Default.GetString(response.Data);
			}
			else
			{
				readingScucceded = true;
				response = comm.Read(deviceAddress, (ushort)ConstantTable.GetValue(117), (byte)ConstantTable.GetValue(118), 1);
				readingScucceded &= response.Result == CommunicationResult.Success;
				versionString = Encoding.Default.GetString(response.Data);

				if (readingScucceded)
				{
					response = comm.Read(deviceAddress, (ushort)ConstantTable.GetValue(117), (byte)ConstantTable.GetValue(32), (byte)ConstantTable.GetValue(24));
					readingScucceded &= response.Result == CommunicationResult.Success;
					versionString += Encoding.Default.GetString(response.Data);
				}
			}

			// Trailing NUL padding is removed before the pattern check.
			versionString = versionString.TrimEnd('\0');
			Regex regex = new Regex(ResourceStrings.GetString(33677));

			// Text that does not match the pattern from resources gives version 0.0.
			if (regex.IsMatch(versionString) == false)
			{
				versionMajor = 0;
				versionMinor = 0;
			}
			else
			{
				// Splits on the separator character from the table. int.Parse throws
				// FormatException if a part is not an integer.
				var versionParts = versionString.Split((char)ConstantTable.GetValue(45));
				versionMajor = int.Parse(versionParts[0]);
				versionMinor = int.Parse(versionParts[1]);
			}
		}
		else
		{
			// On the normal path, the minor version is the byte at offset table value 10 of bank
			// 0.
			response = comm.Read(deviceAddress, MB_0, (byte)ConstantTable.GetValue(10), 1);
			readingScucceded &= response.Result == CommunicationResult.Success;
			versionMinor = response.Data[0];
		}

		// Get the FamilyType
		int familyType = 0;

		// The offset and length come from the database for this bank version. Only the first byte
		// is kept, and a missing entry clears the success flag and leaves the value at 0.
		var parameterValue = _memoryBanksDatabaseHandler.GetParameterValues(deviceIdentificationMemoryBank, identificationMemorybankVersionMajor, identificationMemorybankVersionMinor, ResourceStrings.GetString(40042));

		if (parameterValue != null)
		{
			response = comm.Read(deviceAddress, deviceIdentificationMemoryBank, Convert.ToByte(parameterValue.Offset), Convert.ToByte(parameterValue.BytesToRead));
			readingScucceded &= response.Result == CommunicationResult.Success;
			familyType = response.Data[0];
		}
		else
			readingScucceded = false;

		// Get the SubFamilyType
		int subFamilyType = 0;

		// Same lookup and read as the family type, using a different parameter name.
		parameterValue = _memoryBanksDatabaseHandler.GetParameterValues(deviceIdentificationMemoryBank, identificationMemorybankVersionMajor, identificationMemorybankVersionMinor, ResourceStrings.GetString(40017));

		if (parameterValue != null)
		{
			response = comm.Read(deviceAddress, deviceIdentificationMemoryBank, Convert.ToByte(parameterValue.Offset), Convert.ToByte(parameterValue.BytesToRead));
			readingScucceded &= response.Result == CommunicationResult.Success;
			subFamilyType = response.Data[0];
		}
		else
			readingScucceded = false;

		// Get the full name from the device
		string fullname = string.Empty;

		parameterValue = _memoryBanksDatabaseHandler.GetParameterValues(deviceIdentificationMemoryBank, identificationMemorybankVersionMajor, identificationMemorybankVersionMinor, ResourceStrings.GetString(40003));

		if (parameterValue != null)
		{
			// The full parameter length is decoded as text, and NUL padding is trimmed.
			response = comm.Read(deviceAddress, deviceIdentificationMemoryBank, Convert.ToByte(parameterValue.Offset), Convert.ToByte(parameterValue.BytesToRead));
			readingScucceded &= response.Result == CommunicationResult.Success;
			fullname = Encoding.Default.GetString(response.Data).TrimEnd('\0');
		}
		else
			readingScucceded = false;

		//============ Get prefered sub-memory banks ================================
		bool supportsSubMemoryBanks = false;

		// Reads the header of bank 120. The byte at table value 11 and byte 0 give the version
		// used to look up the flag's position. A failed header read leaves the success flag
		// unchanged.
		response = comm.Read(deviceAddress, (ushort)ConstantTable.GetValue(120), 0, (byte)ConstantTable.GetValue(4));

		if (response.Result == CommunicationResult.Success)
		{
			parameterValue = _memoryBanksDatabaseHandler.GetParameterValues(
					ConstantTable.GetValue(120),
					response.Data[ConstantTable.GetValue(11)],
					response.Data[0],
					ResourceStrings.GetString(40014));

			if (parameterValue != null)
			{
				response = comm.Read(deviceAddress, (ushort)ConstantTable.GetValue(120), Convert.ToByte(parameterValue.Offset),
					Convert.ToByte(parameterValue.BytesToRead));

				readingScucceded &= response.Result == CommunicationResult.Success;
				// Only the value 1 counts as supporting sub-memory banks.
				supportsSubMemoryBanks = response.Data[0] == 1;
			}
		}

		// Add information to node related device.
		((NetworkNode)node).Name = fullname;
		// The version text is the major, then a resource separator, then the minor.
		node.Version = versionMajor + ResourceStrings.GetString(33697) + versionMinor;
		((NetworkNode)node).SupportsSubMemoryBanks = supportsSubMemoryBanks;

		((DaliNodeInfo)((NetworkNode)node).NodeInfo).FamilyType = familyType;
		((DaliNodeInfo)((NetworkNode)node).NodeInfo).SubFamilyType = subFamilyType;

		// False means at least one read or database lookup failed after the bank version was read,
		// even though partial results were already stored.
		return readingScucceded;
	}

	/// <summary>
	///     Read the device type from the identification memory bank
	/// </summary>
	/// <param name="address"></param>
	/// <param name="comm"></param>
	/// <returns></returns>
	private DeviceType ReadDeviceTypeFromIdentification(byte address, IDaliCommunicationModule comm)
	{
		// Reads table value 3 bytes from bank 0 at offset table value 68.
		CommunicationData response = comm.Read(address, MB_0, (byte)ConstantTable.GetValue(68), (byte)ConstantTable.GetValue(3));

		if (response.Result == CommunicationResult.Success)
		{
			byte firstByte = response.Data[0];
			byte secondByte = response.Data[1];
			// The first byte is combined as the high part. If the result exceeds table value 7,
			// the bytes are combined in the opposite order, so either byte order is accepted.
			int deviceTypeValue = (firstByte << ConstantTable.GetValue(25)) + secondByte;

			if (deviceTypeValue > ConstantTable.GetValue(7))
				deviceTypeValue = (secondByte << ConstantTable.GetValue(25)) + firstByte;

			return ConvertToDeviceType(deviceTypeValue);
		}

		// Fallback path: the header of bank 22 is read without checking the result code.
		response = comm.Read(address, (ushort)ConstantTable.GetValue(22), 0, (byte)ConstantTable.GetValue(4));
		byte versionMajor = response.Data[ConstantTable.GetValue(11)];
		byte versionMinor = response.Data[0];

		// Falls back to the 1.(table value 23) layout when this bank version is unknown to the
		// database.
		if (_memoryBanksDatabaseHandler.CheckIfMemoryBankIsSupported(ConstantTable.GetValue(22), versionMajor, versionMinor) == false)
		{
			versionMajor = 1;
			versionMinor = (byte)ConstantTable.GetValue(23);
		}

		var parameterValue = _memoryBanksDatabaseHandler.GetParameterValues(ConstantTable.GetValue(22), versionMajor, versionMinor, ResourceStrings.GetString(39999));

		// A layout without this parameter gives the default type.
		if (parameterValue == null)
			return (DeviceType)ConstantTable.GetValue(2);

		response = comm.Read(address, (ushort)ConstantTable.GetValue(22), Convert.ToByte(parameterValue.Offset), Convert.ToByte(parameterValue.BytesToRead));

		if (response.Result != CommunicationResult.Success)
			return (DeviceType)ConstantTable.GetValue(2);

		// The parameter's length decides whether one byte or two combined bytes are converted.
		if (parameterValue.BytesToRead == ConstantTable.GetValue(3))
			return ConvertToDeviceType((response.Data[0] << ConstantTable.GetValue(25)) + response.Data[1]);

		return ConvertToDeviceType(response.Data[0]);
	}

	#endregion Methods
}

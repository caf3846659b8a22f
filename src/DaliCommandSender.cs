/*
 * Converts a numeric command id into a DALI object, sends it through the first detected
 * communication layer as a query or a plain command, and packs the byte and mapped status into a
 * CommunicationData.
 */
using DaliCommunicationModule;
using DraviRix.Dali;
using System;
using System.Collections.Generic;
using System.Linq;

internal class DaliCommandSender : CommandModule
{
	private readonly List<CommLayerBase> _comm;
	internal DaliCommandSender(List<CommLayerBase> handlers)
	{
		// The list is kept as given, not copied; First throws if no handler has Detected set.
		this._comm = handlers;
	}
	public CommunicationData SendDaliCommand(byte shortAddress, int cmdId, byte data)
	{
		IDaliObject daliObjectFromIdentifier = DaliUtils.Convert(cmdId);
		DaliResults daliResults;
		// An unknown id sends nothing; the result comes from the constant table and data keeps the
		// caller's value.
		if (daliObjectFromIdentifier == null)
		{
			daliResults = (DaliResults)ConstantTable.GetValue(0);
		}
		else if (daliObjectFromIdentifier.Query)
		{
			// Queries take data by ref, so the device's reply replaces it before packing below.
			daliResults = this._comm.First(x => x.Detected).QueryDevice(shortAddress, daliObjectFromIdentifier, ref data);
		}
		else
		{
			daliResults = this._comm.First(x => x.Detected).SendCommand(shortAddress, daliObjectFromIdentifier, data);
		}
		CommunicationData communicationData = new CommunicationData();
		byte[] dataBytes = new byte[ConstantTable.GetValue(1)];
		// Array size and slot both come from the constant table.
		dataBytes[ConstantTable.GetValue(2)] = data;
		communicationData.Data = dataBytes;
		communicationData.Result = DaliResultHelper.GetResultsEnum(daliResults);
		return communicationData;
	}
}

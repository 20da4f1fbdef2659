using System;

namespace Dorvodor.WVL2.Hardware
{
	/// <summary>
	/// The link WvlClient talks to a unit through: TCP (WvlCommTcp) or USB (WvlCommUsb).
	/// </summary>
	public interface IWvlComm : IDisposable
	{
		bool Connected { get; }

		int ReceiveTimeout { get; set; }

		int SendTimeout { get; set; }

		int OptimumPacketLength { get; }

		void Connect();

		void Disconnect();

		int Send(byte[] buffer, int offset, int length);

		int Receive(byte[] buffer, int offset, int length);
	}
}

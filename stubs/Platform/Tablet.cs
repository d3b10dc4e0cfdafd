// Stand-in for the pen tablet device: packets reach a registered window only through QueuePacket.
namespace Sony.RaldaVo.TextGen.Platform
{
	using System;
	using System.Collections.Generic;

	public class Tablet
	{
		#region Packet
		public class Packet
		{
			// Screen coordinates.
			public readonly int X;
			public readonly int Y;
			public readonly float Pressure;
			public readonly bool Eraser;
			public readonly uint Time;
			public readonly uint Buttons;

			public Packet(int x, int y, float pressure, bool eraser, uint time, uint buttons)
			{
				this.X = x;
				this.Y = y;
				this.Pressure = pressure;
				this.Eraser = eraser;
				this.Time = time;
				this.Buttons = buttons;
			}
		}
		#endregion Packet

		#region Data
		private static readonly Tablet instance = new Tablet();

		private Dictionary<IntPtr, List<Packet>> queues = new Dictionary<IntPtr, List<Packet>>();

		public static Tablet Instance
		{
			get { return instance; }
		}

		public bool Found
		{
			get { return true; }
		}
		#endregion Data

		#region Implementation
		private Tablet()
		{
		}

		public void Register(IntPtr hwnd)
		{
			if (!queues.ContainsKey(hwnd))
				queues.Add(hwnd, new List<Packet>());
		}

		public void Unregister(IntPtr hwnd)
		{
			queues.Remove(hwnd);
		}

		/// <summary>
		/// Delivers a packet as the device would; packets for an unregistered window are dropped.
		/// </summary>
		public void QueuePacket(IntPtr hwnd, Packet packet)
		{
			List<Packet> queue;
			if (queues.TryGetValue(hwnd, out queue))
				queue.Add(packet);
		}

		public void FlushPackets(IntPtr hwnd)
		{
			List<Packet> queue;
			if (queues.TryGetValue(hwnd, out queue))
				queue.Clear();
		}

		/// <summary>
		/// Removes and returns the first packet with the left button (bit value 1) down; the packets before it are dropped.
		/// </summary>
		public Packet FirstLbuttonPacket(IntPtr hwnd)
		{
			List<Packet> queue;
			if (queues.TryGetValue(hwnd, out queue))
			{
				int index = queue.FindIndex(delegate(Packet p) { return (p.Buttons & 1) != 0; });
				if (index >= 0)
				{
					Packet packet = queue[index];
					queue.RemoveRange(0, index + 1);
					return packet;
				}
			}
			return null;
		}

		public Packet[] GetPackets(IntPtr hwnd)
		{
			List<Packet> queue;
			if (!queues.TryGetValue(hwnd, out queue))
				return new Packet[0];

			Packet[] packets = queue.ToArray();
			queue.Clear();
			return packets;
		}
		#endregion Implementation
	}
}

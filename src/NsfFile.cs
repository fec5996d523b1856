/*
 * Loads an NSF file into a byte buffer, copies out its 128-byte header and the body that follows,
 * and converts between 16-bit NES addresses stored in the body and offsets into the body. A
 * dynamic settings object supplies hex strings that locate the track pointer table (paired
 * little-endian or split low/high), an optional per-track bank table, the byte that marks music
 * tracks, and the writable spaces. The constructor reads the file, fills Header and Body, builds
 * Spaces and resets the write cursor. SaveFile writes the Header and Body fields back out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Rockman2NsfEditor 
{
	public class NsfFile
	{
		public enum ChannelType
		{
			SQ1,SQ2,TRI,NOI,MOD
		};
        public enum TrackType
        {
            Music,SE,Invalid,Null
        }

		private byte[] _buffer;

		public byte[] Header;
		public byte[] Body;	//128~

		public string FileName {get;set;}
		/// <summary>
		/// Reads byte 6 of the loaded file, the NSF header field that holds the total song count.
		/// </summary>
		public int Count
		{
			get
			{
				return _buffer[6];
			}
		}

		private dynamic _setting;

		/// <summary>
		/// Ranges of body offsets that WriteByte accepts, in the order they appear in settings; a
		/// write's space is the first one whose Contains accepts its offset.
		/// </summary>
		public Bounds[] Spaces;
		/// <summary>
		/// Index into Spaces fixed by the first write after InitWriteSetting; -1 means none has
		/// been chosen yet.
		/// </summary>
		private int _currentSpace;

		public NsfFile(string fname,dynamic setting)
		{
			FileName = fname;
			_setting = setting;
			LoadFile();

			Header = GetHeader();
			Body = GetBody();
			SetSpaces();
			InitWriteSetting();
		}

		private void SetSpaces()
		{
            // With no space list, one space runs from the track table, or from 0xAD6 if there is
            // none, to the buffer length minus 7.
            if (!_setting.space() || _setting.space == null)
            {
				Spaces = new Bounds[1];
                if (_setting.track_addr())
                    Spaces[0] = new Bounds(Convert.ToInt32((string)_setting.track_addr, 16), _buffer.Length - 7);
                else
                    Spaces[0] = new Bounds(0xAD6, _buffer.Length - 7);
            }
            else
            {
                var list = new List<Bounds>();
                // Each entry is a pair of hex strings, read as start then end.
                foreach (var b in _setting.space)
                    list.Add(new Bounds(Convert.ToInt32((string)b[0], 16), Convert.ToInt32((string)b[1], 16)));
                Spaces = list.ToArray();
            }
		}

		public void LoadFile()
		{
			_buffer = File.ReadAllBytes(FileName);
		}

		public void SaveFile(string fname = null)
		{
			var buf = new byte[Header.Length + Body.Length];
			Buffer.BlockCopy(Header,0,buf,0,128);
			Buffer.BlockCopy(Body,0,buf,128,Body.Length);
			fname = fname == null ? FileName : fname;
			File.WriteAllBytes(fname, buf);
		}

		public byte[] GetHeader()
		{
			var buf = new byte[128];
			Buffer.BlockCopy(_buffer,0,buf,0,128);
			return buf;
		}

		public void SetHeader(byte[] header)
		{
			Buffer.BlockCopy(header,0,_buffer,0,128);
		}

		public byte[] GetBody()
		{
			int length = _buffer.Length - 128;
			var buf = new byte[length];
			Buffer.BlockCopy(_buffer,128,buf,0,length);
			return buf;
		}

		public void SetBody(byte[] body)
		{
			Buffer.BlockCopy(body,0,_buffer,128,body.Length);
		}


		/// <summary>
		/// Reads the track's NES pointer, then turns it into a body offset. With bCalcLastBank,
		/// pointers at 0xC000 or above map into the last 0x4000 bytes of Body. Otherwise, when a
		/// bank table exists, pointers at 0xA000 or above gain (bank - 2) * 0x1000. Example:
		/// pointer 0xA100 with bank byte 4 gives 0xC100, minus 0x8000, so offset 0x4100.
		/// </summary>
		public int GetTrackAddr(int trackno, bool bCalcLastBank = false)
		{
			int ret;
            int id;
            int addr_low;
            int addr_high;
            if ((string)_setting.track_addr_type == "LE")
            {
                id = Convert.ToInt32((string)_setting.track_addr, 16);
                ret = (Body[id + trackno * 2]) + (Body[id + trackno * 2 + 1] << 8);
            }
            else
            {
                addr_low = Convert.ToInt32((string)_setting.track_addr_low, 16);
                addr_high = Convert.ToInt32((string)_setting.track_addr_high, 16);
                ret = (Body[addr_low + trackno]) + (Body[addr_high + trackno] << 8);
            }

            // Example: a 0x20000-byte Body and pointer 0xC010 give 0x10 + 0x1C000 = 0x1C010.
            if (bCalcLastBank && 0xC000 <= ret)
            {
                return ret - 0xC000 + Body.Length - 0x4000;
            }
            else
            {
                if (0xA000 <= ret)
                {
                    if (_setting.track_addr_bank() && _setting.track_addr_bank != null)
                    {
                        id = Convert.ToInt32((string)_setting.track_addr_bank, 16);
                        ret += (Body[id + trackno] - 2) * 0x1000;
                    }
                }
				return ret - 0x8000;
            }
		}

		/// <summary>
		/// Inverse of GetTrackAddr. It steps the address down by 0x2000 and the bank up by 2 until
		/// the address is below 0xC000. Example: offset 0x4100 gives 0xC100, then 0xA100 with bank
		/// 4, which GetTrackAddr reads back as 0x4100. In the last-bank case the bank stays 2.
		/// </summary>
		public void SetTrackAddr(int trackno, int offset, bool bCalcLastBank = false)
		{
			int nesaddr = offset;
			byte bank = 2;
			if (bCalcLastBank && offset>= Body.Length - 0x4000)
			{
				nesaddr = offset - ( Body.Length - 0x4000) + 0xC000;
			}
			else {
				nesaddr = offset + 0x8000;

				if (_setting.track_addr_bank() && _setting.track_addr_bank != null)
				{
					while (nesaddr >= 0xC000)
					{
						nesaddr -= 0x2000;
						bank += 2;
					}
				}
			}
			int id;
            int addr_low;
            int addr_high;

            if ((string)_setting.track_addr_type == "LE")
            {
                id = Convert.ToInt32((string)_setting.track_addr, 16);
                Body[id + trackno * 2] = (byte)((nesaddr) & 0xff);
                Body[id + trackno * 2 + 1] = (byte)((nesaddr >> 8) & 0xff);
            }
            else
            {
                addr_low = Convert.ToInt32((string)_setting.track_addr_low, 16);
                addr_high = Convert.ToInt32((string)_setting.track_addr_high, 16);
                Body[addr_low + trackno] = (byte)((nesaddr) & 0xff);
                Body[addr_high + trackno] = (byte)((nesaddr >> 8) & 0xff);
            }
            // The bank byte is stored only when a bank table is configured.
            if (_setting.track_addr_bank() && _setting.track_addr_bank != null)
            {
                id = Convert.ToInt32((string)_setting.track_addr_bank, 16);
                Body[id + trackno] = bank;
            }
		}

		/// <summary>
		/// The channel pointers start one byte after the track start, two bytes each in enum order.
		/// For example, NOI (3) is read at track + 7. It is converted the same way as the track
		/// pointer, using this track's bank byte.
		/// </summary>
		public int GetChannelEntryAddr(int trackno, ChannelType ct, bool bCalcLastBank = false)
		{
			int trkaddr = GetTrackAddr(trackno,bCalcLastBank);
			int choffset = ((byte)ct) * 2+1;
			int ret = (Body[ trkaddr + choffset]) + (Body[trkaddr + choffset+1] << 8);
			if (bCalcLastBank && 0xC000 <= ret)
			{
				return ret - 0xC000 + Body.Length - 0x4000;
			}
			else
			{
				if (0xA000 <= ret)
				{
					if (_setting.track_addr_bank() && _setting.track_addr_bank != null)
					{
						int id = Convert.ToInt32((string)_setting.track_addr_bank, 16);
						ret += (Body[id + trackno] - 2) * 0x1000;
					}
				}
				return ret - 0x8000;
			}
		}

		/// <summary>
		/// Reads a little-endian pointer at fetchaddr and converts it as GetTrackAddr does, using
		/// the given track's bank byte.
		/// </summary>
		public int GetJumpAddr(int trackno, int fetchaddr, bool bCalcLastBank = false)
		{
			int ret = (Body[fetchaddr]) + (Body[fetchaddr + 1] << 8);
			if (bCalcLastBank && 0xC000 <= ret)
			{
				return ret - 0xC000 + Body.Length - 0x4000;
			}
			else
			{
				if (0xA000 <= ret)
				{
					
					if (_setting.track_addr_bank() && _setting.track_addr_bank != null)
                    {
                        int id = Convert.ToInt32((string)_setting.track_addr_bank,16);
                        ret += (Body[id + trackno] - 2) * 0x1000;
                    }
				}
				return ret - 0x8000;
			}
		}

		/// <summary>
		/// Same forward mapping as SetTrackAddr, but it returns only the folded address, without
		/// the bank number.
		/// </summary>
		public int GetNesAddr(int offset, bool bCalcLastBank = false)
		{
			int ret;

			if (bCalcLastBank && offset >= Body.Length - 0x4000)
			{
				ret = offset - (Body.Length - 0x4000) + 0xC000;
			}
			else {
				
				ret= offset + 0x8000;
				if (_setting.track_addr_bank() && _setting.track_addr_bank != null)
				{
					while (ret >= 0xC000)
					{
						ret -= 0x2000;
					}
				}

			}
			return ret;
		}



		/// <summary>
		/// Returns Invalid when the track offset falls outside Body, Music when the first byte
		/// there equals music_attr, and SE otherwise.
		/// </summary>
		public TrackType GetTrackType(int n)
		{
			byte attr = Convert.ToByte((string)_setting.music_attr,16);
			int ta = GetTrackAddr(n);
			if (ta < 0 || Body.Length <= ta ) return TrackType.Invalid;
			// not a SE 
			if (Body[ta] == attr) return TrackType.Music;
			else return TrackType.SE;
		}

		/// <summary>
		/// Call before each new write sequence so that the next WriteByte picks its space again.
		/// </summary>
		public void InitWriteSetting()
		{
			_currentSpace = -1;
		}

		/// <summary>
		/// The first write chooses the first space containing its offset. Later writes must stay
		/// inside that same space. Either failure throws NsfEditorOutOfBoundsException.
		/// </summary>
		public void WriteByte (int offset, byte b)
		{
			if (_currentSpace < 0)
			{
				for (int i=0; i<Spaces.Length; i++)
				{
					if (Spaces[i].Contains(offset))
					{
						_currentSpace = i;
						break;
					}
				}
				if (_currentSpace < 0)
				{
					throw new NsfEditorOutOfBoundsException("Info:Writing offset 0x" + offset.ToString("X") + " is out-of-bounds.");
				}
			}
			else
			{
				if (!Spaces[_currentSpace].Contains(offset))
				{
					throw new NsfEditorOutOfBoundsException("Info:Writing offset 0x" + offset.ToString("X") + " is out-of-bounds.");
				}
			}

			// This check is separate because a space can end past Body. The default end is the
			// whole file length minus 7, which is 121 bytes beyond the body's end.
			if (offset >= Body.Length)
			{
				throw new NsfEditorOutOfBoundsException("Info:Writing offset 0x" + offset.ToString("X") + " is more than NSF File size.");
			}

			Body[offset] = b;
		}
			
	}
}

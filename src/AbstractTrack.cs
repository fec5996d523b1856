/*
 * Base for track codecs: subclasses supply the opcode table in _opcode, with each entry's hex
 * code, mnemonic and either argtype or argc, and the NSF file to read. The helpers look up table
 * entries by opcode byte or by mnemonic, size operands, build header-only decodes and split
 * "@key=value" headers from the remaining source lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rockman2NsfEditor {
	abstract class AbstractTrack {
		protected dynamic _opcode;
		protected NsfFile _nsfFile;
		byte _Attr;
		public byte Attr { get { return _Attr; } set { _Attr = value; } }
		int _Trackno;
		public int Trackno { get { return _Trackno; } set { _Trackno = value; } }
		int _Addr;
		public int Addr { get { return _Addr; } set { _Addr = value; } }

		public abstract string[] Decode(object option = null);
		public abstract int Encode(Dictionary<string, string> header, List<string> sl);

		public string NsfBodyHex(int offset) {
			return _nsfFile.Body[offset].ToString("X2");
		}

		protected int FindOperandSize(byte opcode) {
			// Linear scan that stops at the first entry whose hex code equals the byte, returning
			// -1 when no entry matches.
			foreach (var code in _opcode) {
				if (opcode == Convert.ToByte((string)code.code, 16)) {
					return GetArgBytes(code);
				}
			}
			return -1;
		}

		protected dynamic FindOpecodeData(byte opcode) {
			foreach (var code in _opcode) {
				if (opcode == Convert.ToByte((string)code.code, 16)) {
					return code;
				}
			}
			return null;
		}

		public string[] SplitLineAndEncodeMnemonic(string line) {
			if (line == "")
				return null;
			var splitted = line.Split(' ');
			// Mnemonics match case-insensitively; an unmatched first word is returned unchanged.
			foreach (var code in _opcode) {
				if (splitted[0].ToLower() == ((string)code.mnemonic).ToLower()) {
					splitted[0] = (string)code.code;
					break;
				}
			}
			return splitted;
		}

		protected int GetArgBytes(dynamic op) {
			int bytes = 0;
			// Sums the argtype list when present, otherwise uses argc; for example,
			// ["byte","addr"] gives 3.
			if (op.argtype()) {
				foreach (string s in op.argtype) {
					switch (s.ToLower()) {
					case "byte":
						bytes += 1;
						break;
					case "addr":
						bytes += 2;
						break;
					default:
						throw new NsfEditorException("Unknown argtype:" + s);
					}
				}
			} else {
				bytes += (int)op.argc;
			}
			return bytes;
		}

		public static string[] GetNullDecode(string msg = null) {
			var l = new List<string>();
			l.Add("@type=null");
			// The message follows a blank line as a ';' comment, which ParseHeader strips again.
			if (msg != null) {
				l.Add("");
				l.Add("; " + msg);
			}
			return l.ToArray();
		}

		public static string[] GetRefDecode(int trackno) {
			var l = new List<string>();
			l.Add("@type=ref");
			l.Add("@reftrack=" + trackno.ToString("X2"));
			return l.ToArray();
		}

		/// <summary>
		/// Header lines become "" in trimmed, so trimmed stays index-aligned with sl for
		/// line-numbered errors.
		/// </summary>
		public static Dictionary<string, string> ParseHeader(List<string> sl, out List<string> trimmed) {
			var dict = new Dictionary<string, string>();
			var re = new Regex("^(@[a-zA-Z0-9_]+)\\s*=\\s*([a-zA-Z0-9_\\s]+)$");
			var re2 = new Regex("[\\s\\t]+");
			trimmed = new List<string>();
			foreach (var s in sl) {
				var t = s;
				var i = t.IndexOf(';');
				if (i >= 0)
					t = t.Remove(i);
				t = t.Trim();
				t = re2.Replace(t, " ");
				var m = re.Match(t);
				if (m.Success) {
					var key = m.Groups[1].Value.ToLower();
					if (dict.ContainsKey(key)) {
						// A repeated key appends with a space, so "@a=1" then "@a=2" yields "1 2".
						dict[key] = dict[key] + " " + m.Groups[2].Value;
					} else {
						dict[key] = m.Groups[2].Value;
					}
					trimmed.Add("");
				} else {
					trimmed.Add(t);
				}
			}
			return dict;
		}

		/// <summary>
		/// The line argument is zero-based and is reported one-based.
		/// </summary>
		public byte HexToByte(string bs, int line) {
			byte b;
			try {
				b = Convert.ToByte(bs, 16);
			} catch (Exception) {
				throw new NsfEditorException("Line " + (line + 1) + ", Cannot convert to byte:" + bs);
			}
			return b;
		}

	}
}

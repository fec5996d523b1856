/*
 * Converts a sound-effect track between NSF body bytes and text lines. Decode reads the attribute
 * byte at Addr and then walks the following bytes. A byte of 0x40 or more is a one-byte note or
 * rest, and any other byte is looked up in the se_opcode table for its name and operand count. The
 * walk ends after opcode 09. Encode reverses this: it parses @attr, resets the write setting, then
 * writes the attribute and each line's bytes one after another from Addr. It checks each line's
 * operand count against the same table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codeplex.Data;

namespace Rockman2NsfEditor
{
    /// <summary>
    /// A sound effect: one attribute byte at Addr, then a single run of notes, rests and opcodes
    /// that ends with the end opcode 09.
    /// </summary>
    class SETrack : AbstractTrack
    {
        /// <summary>
        /// The opcode table comes from setting.se_opcode, so Decode and Encode follow whatever that
        /// table defines. No bytes are read until Decode runs.
        /// </summary>
        public SETrack(dynamic setting, int trackno, int addr, NsfFile nsfFile)
        {
            _opcode = setting.se_opcode;
            this.Trackno = trackno;
            this.Addr = addr;
            this._nsfFile = nsfFile;
        }

        public override string[] Decode(dynamic option = null)
        {
            List<string> rlist = new List<string>();
            string pastr;

            // Options
            if (option == null) option = DynamicJson.Parse("{}");
            // preTab() tests whether the key is present before it is read, so a missing option
            // counts as false rather than failing.
            if (option.preTab() && (bool)option.preTab) pastr = "\t";
            else pastr = "";
            bool useMnemonic = option.useMnemonic() && (bool)option.useMnemonic;

            // Attr is read again on every Decode, so it follows any edits made to the body.
            this.Attr = _nsfFile.Body[Addr];
            rlist.Add("; Header");
            rlist.Add("@type=se");
            rlist.Add("@attr=" + Attr.ToString("X2"));
            rlist.Add("");
            rlist.Add("; Body");

            // The loop has no index bound. It stops only after opcode 09 is emitted, or when an
            // unknown opcode throws. Each pass advances i by one plus the operand count.
            for (int i = Addr + 1; ; )
            {
                byte opcode = _nsfFile.Body[i];
                // Values of 0x40 and up take no operands, and their low five bits choose the
                // label. For 5A, 0x5A & 0x1F = 0x1A, which is nonzero, so it is a Note; for 40,
                // 0x40 & 0x1F = 0, so it is a Rest.
                if (opcode >= 0x40)
                {
                    rlist.Add(pastr + NsfBodyHex(i) + ((opcode & 0x1F) != 0 ? " ; Note" : " ; Rest"));
                    i++;
                    continue;
                }

                dynamic opmatch = FindOpecodeData(opcode);
                if (opmatch == null)
                    throw new NsfEditorException("Unknown opcode:" + opcode.ToString("X2"));

                string s = pastr + (useMnemonic ? (string)opmatch.mnemonic : (string)opmatch.code);
                int operandsize = GetArgBytes(opmatch);
                for (int j = 1; j <= operandsize; j++)
                {
                    s += " " + NsfBodyHex(i + j);
                }
                rlist.Add(s);
                i += operandsize + 1;
                // The END line is added before the break, so it is always the last body line.
                if (opcode == 0x09) break;
            }

            rlist.Add("");

            return rlist.ToArray();
        }

        /// <summary>
        /// Writes @attr at Addr and each line's bytes after it; returns the number of bytes written.
        /// </summary>
        public override int Encode(Dictionary<string, string> header, List<string> sl)
        {
            if (!header.ContainsKey("@attr"))
                throw new NsfEditorException("No @attr declaration");
            try
            {
                // Convert.ToByte with base 16 throws on non-hex text or values above FF. The error
                // reports the raw header text.
                this.Attr = Convert.ToByte(header["@attr"], 16);
            }
            catch (Exception)
            {
                throw new NsfEditorException("Invalid @attr:" + header["@attr"]);
            }

            // Resetting before the first write lets this track start in any space. After the
            // reset, the later writes must stay in the space of that first write, as
            // WriteByteKeepsToOneSpace shows.
            _nsfFile.InitWriteSetting();
            _nsfFile.WriteByte(this.Addr, this.Attr);
            int codeOffset = 1;

            for (int line = 0; line < sl.Count; line++)
            {
                // A null result writes nothing. The skipped line still counts in the numbering,
                // because messages use line + 1.
                string[] words = SplitLineAndEncodeMnemonic(sl[line]);
                if (words == null) continue;

                byte first = HexToByte(words[0], line);
                // A negative size from FindOperandSize marks an unknown opcode.
                int operandsize = first >= 0x40 ? 0 : FindOperandSize(first);
                if (operandsize < 0)
                    throw new NsfEditorException("Line " + (line + 1) + ", Unknown opcode:" + first.ToString("X2"));
                // For example, "VENV 0F" has 2 words but VENV needs 3, so it fails with "Expected
                // 2 operand(s)".
                if (words.Length != operandsize + 1)
                    throw new NsfEditorException("Line " + (line + 1) + ", Expected " + operandsize + " operand(s)");

                foreach (string w in words)
                {
                    _nsfFile.WriteByte(this.Addr + codeOffset++, HexToByte(w, line));
                }
            }
            // The return value is the byte count, attribute included. The test effect gives 1 + 2
            // + 2 + 3 + 1 + 1 + 1 = 11.
            return codeOffset;
        }
    }
}

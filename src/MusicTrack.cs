/*
 * Converts one music track between bytes in the NSF body and a line-based text listing, and
 * assembles such a listing back into bytes. Decode first calls DecodeFirstPass, which walks each
 * of the four channels from its entry offset through DecodeFirstPassChannel. That walk follows
 * jumps and repeats to mark which bytes are reached, numbers jump targets as labels and finds the
 * highest modulation index used. Decode then prints a header, the modulation table and every
 * reached instruction. Encode writes an attribute byte and pointer slots, turns tokens into bytes,
 * and patches every pointer slot once all label addresses are known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codeplex.Data;

namespace Rockman2NsfEditor
{
    class MusicTrack : AbstractTrack
    {
        /// <summary>
        /// Attribute byte parsed as hex from the setting; Encode writes it as the first byte of the
        /// track.
        /// </summary>
        private byte _music_attr;

        public MusicTrack(dynamic setting, int trackno, int addr, NsfFile nsfFile)
        {
            // Opcode table from the settings; Encode also hands it to the Tokenizer.
            _opcode = setting.music_opcode;
            this.Trackno = trackno;
            this.Addr = addr;
            this._nsfFile = nsfFile;
            this._music_attr = Convert.ToByte(setting.music_attr, 16);
        }

        /// <summary>
        /// Each option is checked for existence before it is read, so preTab or useMnemonic may be
        /// absent, and an absent or null option object acts as both false.
        /// </summary>
        public override string[] Decode(dynamic option = null)
        {
            List<string> rlist = new List<string>();
            string pastr;

            // Options
            if (option == null ) option = DynamicJson.Parse("{}");
            if( option.preTab() && (bool)option.preTab ) pastr = "\t";
            else pastr = "";
            bool useMnemonic = option.useMnemonic() && (bool)option.useMnemonic;

            
            int[] labelary, pathary, chaddrs;
            // Starts at -1 so a track with no 0x08 instruction emits no @MODDEF lines; the first
            // pass raises it to the highest modulation number seen.
            int modnum = -1;
            DecodeFirstPass(out labelary, out pathary, out chaddrs, ref modnum);

            rlist.Add("; Header");
            rlist.Add("@type=music");
            rlist.Add("@SQ1=" + (chaddrs[0] >= 0 ? "SQ1_Entry" : "null"));
            rlist.Add("@SQ2=" + (chaddrs[1] >= 0 ? "SQ2_Entry" : "null"));
            rlist.Add("@TRI=" + (chaddrs[2] >= 0 ? "TRI_Entry" : "null"));
            rlist.Add("@NOI=" + (chaddrs[3] >= 0 ? "NOI_Entry" : "null"));
            rlist.Add("");
            rlist.Add("; Modulation Definition");

            // The fifth entry address is the start of the modulation table, four bytes per entry;
            // with a highest number of 2, entries 0 to 2 are read from modaddr through modaddr+11.
            int modaddr = chaddrs[4];
            for (int i = 0; i <= modnum; i++)
            {
                string s = "@MODDEF=" +
                    _nsfFile.Body[modaddr + 4 * i + 0].ToString("X2") + " " +
                    _nsfFile.Body[modaddr + 4 * i + 1].ToString("X2") + " " +
                    _nsfFile.Body[modaddr + 4 * i + 2].ToString("X2") + " " +
                    _nsfFile.Body[modaddr + 4 * i + 3].ToString("X2");
                rlist.Add(s);
            }
            rlist.Add("");

            rlist.Add("; Body");
            // Scans the whole body by offset but prints only bytes marked as reached; i jumps past
            // each instruction's operands, so operand bytes are never read as opcodes.
            for (int i = 0; i < pathary.Length; )
            {
                if (pathary[i] == 0)
                {
                    i++;
                    continue;
                }

                // Channel entry labels are printed before a numbered label that falls on the same
                // offset.
                if (chaddrs[0] == i)
                    rlist.Add("SQ1_Entry:");
                else if (chaddrs[1] == i)
                    rlist.Add("SQ2_Entry:");
                else if (chaddrs[2] == i)
                    rlist.Add("TRI_Entry:");
                else if (chaddrs[3] == i)
                    rlist.Add("NOI_Entry:");

                if (labelary[i] > 0)
                {
                    rlist.Add("Label" + labelary[i] + ":");
                }
                // Bytes 0x40 and above are single-byte notes or rests; the low five bits decide
                // which, so 0x60 is a rest and 0x61 a note.
                if (_nsfFile.Body[i] >= 0x40)
                {
                        
                    if ((_nsfFile.Body[i] & 0x1F) != 0)
                    { // Note
                        rlist.Add(pastr + NsfBodyHex(i) + " ; Note");
                    }
                    else
                    { // Rest
                        rlist.Add(pastr+NsfBodyHex(i) + " ; Rest");
                    }
                    i++;
                }
                else
                {
                    byte opcode = _nsfFile.Body[i];
                    dynamic opmatch = FindOpecodeData(opcode);

                    if (opmatch != null)
                    {
                        string s = pastr;
                        if (useMnemonic)
                            s += (string)opmatch.mnemonic;
                        else
                            s += (string)opmatch.code;

                        // 残りの処理
                        i++;
                        for (int j = 0; j < (int)opmatch.argc; j++)
                        {
                            // Without an argtype list every argument is a byte. An address
                            // argument spans two body bytes read by GetJumpAddr and is shown as
                            // the label the first pass gave its target, so an unlabeled target
                            // throws.
                            if (!opmatch.argtype() || ((string)opmatch.argtype[j]).ToLower() == "byte")
                            { // Byte表示
                                s += " " + _nsfFile.Body[i].ToString("X2");
                                i++;
                            }
                            else
                            { // Addrの場合はラベルに置換
                                int addr = _nsfFile.GetJumpAddr(Trackno, i);
                                int labelno = labelary[addr];
                                if (labelno == 0) throw new NsfEditorException("Label not assigned:" + addr.ToString("X4"));
                                s += " Label" + labelno;
                                i+=2;
                            }
                        }
                        rlist.Add(s);
                    }
                    else
                    {
                        throw new NsfEditorException("Unknown opcode:" + opcode.ToString("X2"));
                    }
                }
            }

            rlist.Add("");

            return rlist.ToArray();
        }

        /// <summary>
        /// Labels are numbered from 1 so that 0 in labelary means unlabeled, and pathary gets 1 on
        /// every byte reached by any channel. All five entry addresses are fetched, but only the
        /// four channels are walked; the fifth is the modulation table read by Decode.
        /// </summary>
        public void DecodeFirstPass(out int[] labelary, out int[] pathary, out int[] chaddrs, ref int maxmod)
        {
            labelary = new int[_nsfFile.Body.Length];
            pathary = new int[_nsfFile.Body.Length];
            chaddrs = new int[5];
            int labelcnt = 1;

            for (int i = 0; i < 5; i++)
            {
                chaddrs[i] = _nsfFile.GetChannelEntryAddr(Trackno, (NsfFile.ChannelType)i);
            }

            DecodeFirstPassChannel(labelary, pathary, chaddrs[0], ref labelcnt, ref maxmod);
            DecodeFirstPassChannel(labelary, pathary, chaddrs[1], ref labelcnt, ref maxmod);
            DecodeFirstPassChannel(labelary, pathary, chaddrs[2], ref labelcnt, ref maxmod);
            DecodeFirstPassChannel(labelary, pathary, chaddrs[3], ref labelcnt, ref maxmod);

        }

        public void DecodeFirstPassChannel(int[] labelary, int[] pathary,int chaddr, ref int labelcnt,ref int maxmod)
        {
            // repaddr holds the offset of the backward jump currently being repeated, or 0 when
            // none is; boundslist collects the ranges of completed repeats.
            int repaddr = 0;
            List<Bounds> boundslist = new List<Bounds>();
            int pathcnt = 0;

            // A negative entry address (a zero pointer) means the channel is unused.
            if (chaddr < 0) return;

            while (true)
            {
                // A note or rest is one byte, so only that byte is marked before moving on.
                if (_nsfFile.Body[chaddr + pathcnt] >= 0x40)
                { // Note or Rest
                    pathary[(chaddr + (pathcnt++))] = 1;
                    continue;
                }
                byte opcode = _nsfFile.Body[chaddr + pathcnt];
                // A negative size means the opcode is not in the table, so the walk cannot know
                // how many bytes to skip.
                int operandsize = FindOperandSize(opcode);
                if (operandsize < 0) throw new NsfEditorException("Unknown opcode:" + opcode.ToString("X2"));    // 未知オペコード時はデコード終了

                pathary[(chaddr + (pathcnt++))] = 1;
                for (int i = 0; i < operandsize; i++)
                {
                    pathary[(chaddr + (pathcnt++))] = 1;
                }

                switch (opcode)
                {
                    // The jump address is the last two operand bytes and pathcnt now points just
                    // past the instruction, so the instruction starts at pathcnt-4 and the byte
                    // before the address is at pathcnt-3.
                    case 0x04: // 絶対ジャンプ
                        int addr = _nsfFile.GetJumpAddr(Trackno, chaddr+pathcnt-2);
                        // A jump to the current position or beyond never returns, so the walk
                        // simply moves to its target and labels it.
                        if (chaddr + pathcnt <= addr)
                        { // 一方通行
                            pathcnt = addr - chaddr;
                            if (labelary[chaddr + pathcnt] == 0) labelary[chaddr + pathcnt] = labelcnt++;
                        }
                        else if (_nsfFile.Body[chaddr + pathcnt - 3] == 0) // 無限ループ
                        {
                            // A zero byte before the address marks an endless backward loop: walk
                            // on from the labeled target, and end the channel once that target was
                            // already reached.
                            pathcnt = addr - chaddr;
                            if (labelary[chaddr + pathcnt] == 0) labelary[chaddr + pathcnt] = labelcnt++;
                            if (pathary[chaddr + pathcnt] != 0) return; // 無限ループかつ以前に通った道ならデコード終了🌀
                            continue;
                        }
                        else if (repaddr == (chaddr + pathcnt - 4)) // 普通のラストリピート処理
                        {
                            // Meeting the same backward jump a second time completes its repeat.
                            // Its range is recorded and the walk continues past the jump, unless
                            // Bounds.ExistsContain returns true for the collected ranges, which
                            // ends the channel.
                            boundslist.Add(new Bounds(repaddr, addr));
                            if (Bounds.ExistsContain(boundslist))
                            { // リピートしてかつ今以上の区間をリピートしてたら終了
                                return;
                            }
                            repaddr = 0;    // ラストリピート終了
                        }
                        else
                        { // リピート、通常通過で。
                          // ただし、[リピート中でも通過したものは通過想定]
                            if (repaddr > 0) continue;
                            // First pass over a backward repeat: remember the jump, go back to its
                            // target and label it. A backward jump met while a repeat is already
                            // active is passed through untaken, so inner repeats are walked once.
                            repaddr = chaddr + pathcnt - 4;
                            pathcnt = addr - chaddr;
                            if (labelary[chaddr + pathcnt] == 0) labelary[chaddr + pathcnt] = labelcnt++;
                        }
                        break;
                    case 0x08:  // チャンネルモジュレーション
                        // The modulation number is the last operand byte of 0x08.
                        int mn = _nsfFile.Body[chaddr + pathcnt - 1];
                        if (mn > maxmod) maxmod = mn;
                        break;
                    case 0x09: // ループ修了
                        // Opcode 0x09 ends the channel's walk.
                        return;
                    default:
                        break;
                }
            } // while

        }

        /// <summary>
        /// Layout from Addr: the attribute byte, four two-byte channel pointers at Addr+1 to
        /// Addr+8, a two-byte modulation table pointer at Addr+9, code from Addr+11, then the
        /// modulation bytes. Returns the total byte count from Addr.
        /// </summary>
        public override int Encode(Dictionary<string, string> header,List<string> sl) {
            _nsfFile.InitWriteSetting();
            _nsfFile.WriteByte(this.Addr, _music_attr);
            int codeOffset = 1;
            // jumpAssign maps each two-byte pointer slot to the label it must hold; slots are
            // filled only after all tokens are read, so forward references resolve.
            Dictionary<int, string> jumpAssign = new Dictionary<int, string>();
            Dictionary<string, int> labelAssign = new Dictionary<string, int>();

            string[] chs = { "@sq1", "@sq2", "@tri", "@noi" };
            foreach(string s in chs) {
                // Header keys are looked up in lower case; a missing channel, or one set to null,
                // gets a zero pointer.
                if(header.ContainsKey(s) && header[s].ToLower()!="null") {
                    jumpAssign[this.Addr + codeOffset] = header[s];
                    codeOffset += 2;
                } else {
                    _nsfFile.WriteByte(this.Addr + codeOffset++,0);
                    _nsfFile.WriteByte(this.Addr + codeOffset++,0);
                }
            }
            Tokenizer tokenizer = new Tokenizer(sl, _opcode);
            codeOffset = 11;

            while(true) {
                Token t = tokenizer.GetToken();
                if(t == null) break;
                if(t.Type == Token.TokenType.Label) {
                    if(labelAssign.ContainsKey(t.Label))
                        throw new NsfEditorException("Line " + (tokenizer.CurrentLine + 1)+", Already defined label:" + t.Label);
                    // A label names the offset of the next byte written.
                    labelAssign[t.Label] = this.Addr + codeOffset;
                    continue;
                }
                // Notes and rests need no table lookup and are written as-is.
                if(t.Type == Token.TokenType.Byte && t.Value >= 0x40) {
                    _nsfFile.WriteByte(this.Addr + codeOffset++,t.Value);
                    continue;
                }
                if(t.Type != Token.TokenType.Byte)
                    throw new NsfEditorException("Line " + (tokenizer.CurrentLine + 1) + ", Invalid token type");

                dynamic opmatch = FindOpecodeData(t.Value);
                if(opmatch == null)
                    throw new NsfEditorException("Line " + (tokenizer.CurrentLine + 1) + ", Unknown opcode:" + t.Value.ToString("X2"));

                _nsfFile.WriteByte(Addr + codeOffset++, t.Value);
                for(int i = 0;i < (int)opmatch.argc;i++) {
                    if(!opmatch.argtype() || ((string)opmatch.argtype[i]).ToLower() == "byte") {
                        t = tokenizer.GetToken();
                        if(t == null || t.Type != Token.TokenType.Byte)
                        {
                            throw new NsfEditorException("Line " + (tokenizer.CurrentLine + 1) + ", Expected value type is byte");
                        }
                        _nsfFile.WriteByte(this.Addr + codeOffset++,t.Value);
                    } else {
                        t = tokenizer.GetToken();
                        if(t == null || t.Type != Token.TokenType.Address)
                        {
                            throw new NsfEditorException("Line " + (tokenizer.CurrentLine + 1) + ", Expected value type is Address");
                        }
                        // An address argument reserves two bytes that the patch loop fills in.
                        jumpAssign[this.Addr + codeOffset] = t.Address;
                        codeOffset += 2;
                    }
                }
            }

            if(header.ContainsKey("@moddef")) {
                string[] tmp = header["@moddef"].Split(' ');
                // The value must split into whole groups of four hex bytes; "01 02 03 04" gives
                // one entry and advances codeOffset by 4.
                if(tmp.Length%4!=0) {
                    throw new NsfEditorException("Invalid modulation definition");
                }
                // @moddef acts as a pseudo-label for the table placed right after the code, so the
                // slot at Addr+9 is patched like any jump.
                jumpAssign[this.Addr+9] = "@moddef";
                labelAssign["@moddef"] = this.Addr + codeOffset;
                for(int i = 0;i < tmp.Length;i++) {
                    byte x;
                    try {
                        x = Convert.ToByte(tmp[i],16);
                    } catch (Exception) {
                        throw new NsfEditorException("Invalid modulation definition");
                    }
                    _nsfFile.WriteByte(this.Addr+codeOffset++,x);
                }
            }

            foreach(KeyValuePair<int,string> kvp in jumpAssign) {
                if(labelAssign.ContainsKey(kvp.Value)) {
                    int offset = labelAssign[kvp.Value];
                    // Each slot gets the NES address of its label, low byte first: 0x8A3C is
                    // written as 3C then 8A.
                    int naddr = _nsfFile.GetNesAddr(offset);
                    byte low = (byte)(naddr&0xFF);
                    byte high = (byte)((naddr >> 8)&0xFF);
                    _nsfFile.WriteByte(kvp.Key,low);
                    _nsfFile.WriteByte(kvp.Key + 1,high);
                    continue;
                }
                // A slot naming a label never defined stops the encode with an error.
                throw new NsfEditorException("Unknown label reference:" + kvp.Value);
            }
            return codeOffset;
        }
    }
}

/*
 * Encodes track text files into track data inside an NSF image, placing each track in the file's
 * free spaces. EncodeTracks reads each file as lines and passes them to EncodeTrack, which parses
 * the header and, by its @type, writes a music or sound-effect track at a space's current
 * position, or gives the track another track's address. Each space keeps its own next-free
 * position, advanced by the byte count each encode returns. If a space runs out, the same file is
 * retried in the next space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Rockman2NsfEditor
{
    public class TrackEncoder
    {
        private dynamic _setting;
        private NsfFile _nsfFile;

        public TrackEncoder(NsfFile nsfFile, dynamic setting)
        {
            this._setting = setting;
            this._nsfFile = nsfFile;
        }

        public int EncodeTrack(
            int trackno, int addr,
            string[] strary)
        {
            List<string> list = new List<string>();
            list.AddRange(strary);
            List<string> trimmed;
            Dictionary<string, string> header =
                AbstractTrack.ParseHeader(list, out trimmed);
            if (!header.ContainsKey("@type"))
                throw new NsfEditorException("No @type declaration");
            string typ = header["@type"];
            switch (typ.ToLower())
            {
                case "music": _nsfFile.SetTrackAddr(trackno, addr); return this.EncodeMusic(trackno, addr, header, trimmed);
                case "se": _nsfFile.SetTrackAddr(trackno, addr); return this.EncodeSE(trackno, addr, header, trimmed);
                // A null track writes nothing and records no address, and its 0 leaves the
                // position unchanged.
                case "null": return 0;
                case "ref":
                    // @reftrack is read as hex, so "0A" means track 10. The track shares that
                    // track's recorded address and uses no bytes.
                    int reftrack = Convert.ToInt32(header["@reftrack"], 16);
                    int reftrackpos = _nsfFile.GetTrackAddr(reftrack);
                    _nsfFile.SetTrackAddr(trackno, reftrackpos);
                    return 0;
                default:
                    throw new NsfEditorException("Unknown @type \"" + typ + "\"");
            }
        }

        public bool EncodeTracks(
            List<string> fileList,
            out List<string> errMsgs)
        {
            int trackno = 0;
            int filecnt = fileList.Count;
            int spaceno = 0;
            int[] pos = new int[_nsfFile.Spaces.Length];
            errMsgs = new List<string>();
            // With LE addressing, a table of two bytes per file starts at track_addr, so space 0
            // begins after it. For example, "8000" with 3 files gives 0x8006, unless
            // Spaces[0].From is higher.
            bool littleEndian = (string)_setting.track_addr_type == "LE";
            if (littleEndian)
            {
                int trackaddr = Convert.ToInt32((string)_setting.track_addr, 16);
                pos[0] = Math.Max(trackaddr + filecnt * 2, _nsfFile.Spaces[0].From);
            }
            else
            {
                pos[0] = _nsfFile.Spaces[0].From;
            }
            for (int i = 1; i < pos.Length; i++)
            {
                pos[i] = _nsfFile.Spaces[i].From;
            }
            foreach (var file in fileList)
            {
                // Each file starts again from space 0, so a later small track can still use room
                // left in earlier spaces.
                spaceno = 0;
                using (StreamReader sr = new StreamReader(file, Encoding.GetEncoding("UTF-8")))
                {
                    string[] lines = sr.ReadToEnd().Split('\n');
                    while (true)
                    {
                        try
                        {
                            int cnt = this.EncodeTrack(trackno, pos[spaceno], lines);
                            pos[spaceno] += cnt;
                            break;
                        }
                        catch (NsfEditorOutOfBoundsException e)
                        {
                            // The message is kept even if a later space accepts the track.
                            errMsgs.Add(e.Message);
                            spaceno++;
                            if (spaceno >= pos.Length)
                            {
                                errMsgs.Add("Error:No enough space. trackno=" + trackno.ToString("X2"));
                                return false;
                            }
                        }
                    }
                    trackno++;
                }
            }
            // Header byte 6 receives the number of files encoded, including null and ref tracks.
            _nsfFile.Header[6] = (byte)trackno;
            return true;
        }

        public int EncodeMusic(
            int trackno, int addr,
            Dictionary<string, string> header,
            List<string> lines)
        {
            MusicTrack musicTrack = new MusicTrack(_setting, trackno, addr, _nsfFile);
            return musicTrack.Encode(header, lines);
        }

        public int EncodeSE(
            int trackno, int addr,
            Dictionary<string, string> header,
            List<string> lines)
        {
            SETrack seTrack = new SETrack(_setting, trackno, addr, _nsfFile);
            return seTrack.Encode(header, lines);
        }

        /// <summary>
        /// Joins the pairs as "key=value" lines, each ending in a newline. An empty dictionary
        /// gives an empty string.
        /// </summary>
        private string DictionaryToStr(Dictionary<string, string> dic)
        {
            string str = "";
            foreach (KeyValuePair<string, string> keyValuePair in dic)
                str = str + keyValuePair.Key + "=" + keyValuePair.Value + "\n";
            return str;
        }
    }
}

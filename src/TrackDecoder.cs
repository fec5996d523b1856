/*
 * Turns the tracks of a loaded NSF file into disassembly text lines, picking a music or
 * sound-effect decoder from each track's type as the file reports it. Every track decoder it
 * creates gets the shared settings and the file. Batch decoding writes one text file per track,
 * and writes a reference instead of a repeat decode when a track's address matches an earlier one.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Rockman2NsfEditor
{
    class TrackDecoder
    {
        private dynamic _setting;

        private NsfFile _nsfFile;

        public TrackDecoder(NsfFile nsfFile, dynamic setting)
        {
            _setting = setting;
            _nsfFile = nsfFile;
        }

        /// <summary>
        /// Lists every track, invalid ones included, as hex index, type and hex address; for
        /// example track 5 of type Music at address 0x8A40 gives "05:Music:8A40".
        /// </summary>
        public string[] GetTrackList()
        {
            int size = _nsfFile.Count;
            List<string> ls = new List<string>();

            for (int i = 0; i < size; i++)
            {
                int trkaddr = _nsfFile.GetTrackAddr(i, false);
                switch (_nsfFile.GetTrackType(i))
                {
                    case NsfFile.TrackType.Invalid:
                        ls.Add(i.ToString("X2") + ":Invalid:" + trkaddr.ToString("X"));
                        break;
                    case NsfFile.TrackType.Music:
                        ls.Add(i.ToString("X2") + ":Music:" + trkaddr.ToString("X"));
                        break;
                    case NsfFile.TrackType.SE:
                        ls.Add(i.ToString("X2") + ":SE:" + trkaddr.ToString("X"));
                        break;
                }
            }

            return ls.ToArray();
        }

        public string GetTrackTypeStr(int trkno)
        {
            return _nsfFile.GetTrackType(trkno).ToString();
        }

        /// <summary>
        /// 指定トラックの逆アセンブル
        /// </summary>
        public string[] DecodeTrack(int trackno, dynamic option = null)
        {
            NsfFile.TrackType type = _nsfFile.GetTrackType(trackno);
            int addr = _nsfFile.GetTrackAddr(trackno, false);

            if (type == NsfFile.TrackType.Music)
            {
                return DecodeMusic(trackno, addr, option);
            }
            else if (type == NsfFile.TrackType.SE)
            {
                return DecodeSE(trackno, addr, option);
            }

            // Invalid tracks reach this point, so callers such as the batch loop must handle the
            // exception.
            throw new NsfEditorException("Invalid track type");
        }

        /// <summary>
        /// 指定数分のトラックを一気に逆アセンブルしファイルに書き出す
        /// </summary>
        /// <param name="trackcnt">逆アセンブルするトラック数</param>
        /// <param name="decodedir">書き出し先ディレクトリ</param>
        /// <param name="option">オプション情報</param>
        /// <param name="errMsgs">発生したエラーメッセージ一覧が返ってくる</param>
        /// <returns>常にtrueを返す</returns>
        public bool DecodeTracks(int trackcnt, String decodedir, dynamic option, out List<string> errMsgs)
        {
            errMsgs = new List<string>();

            // Addresses are gathered for all tracks first so the loop below can compare each track
            // against every earlier one.
            int[] addrList = new int[trackcnt];

            for (int i = 0; i < trackcnt; i++)
            {
                addrList[i] = _nsfFile.GetTrackAddr(i, false);
            }

            for (int i = 0; i < trackcnt; i++)
            {
                String[] dasmLs;
                bool isReference = false;

                try
                {
                    int j;
			       // Scans only earlier tracks and stops at the first match, so j ends as the
			       // lowest index with the same address; for example, tracks 3 and 7 sharing an
			       // address make track 7 a reference to track 3.
			       for (j = 0; j < i; j++)
			       {
				        if(addrList[i] == addrList[j])
				        {
                            // トラックを参照している場合はRefファイルを出力して終了
					        isReference = true;
					        break;
				        }
			        }

			        if (isReference)
			        {
				        dasmLs = AbstractTrack.GetRefDecode(j);
			        }
			        else
			        {
				        dasmLs = DecodeTrack(i, option);
			        }
                }
                catch (NsfEditorException e)
                {
                    // Only NsfEditorException is caught here; the track still gets a file with
                    // placeholder text, while any other exception type ends the whole batch.
                    dasmLs = AbstractTrack.GetNullDecode(e.Message);
                    errMsgs.Add("; Track" + i.ToString("X2") + " " + e.Message);
                }

                // ファイル出力
                string filename = decodedir + @"\Track" + i.ToString("d2") + @"(" + i.ToString("X2") + @")_";
                // Names combine the decimal and hex index, so track 10 becomes Track10(0A)_
                // followed by Ref.txt or its type name, such as Music.txt.
                filename += isReference ? "Ref.txt" : GetTrackTypeStr(i) + ".txt";

                using(StreamWriter sw = File.CreateText(filename)){
                    // Lines are joined with CRLF, and File.CreateText overwrites any existing file
                    // of the same name.
                    sw.Write(String.Join("\r\n", dasmLs));
                }
            }

            return true;
        }

        /// <summary>
        /// 指定された指定先アドレスの音楽トラックを逆アセンブル
        /// </summary>
        public string[] DecodeMusic(int trackno, int addr, dynamic option)
        {
            // A fresh MusicTrack is built for each call from the shared settings and file.
            var track = new MusicTrack(_setting, trackno, addr, _nsfFile);
            return track.Decode(option);
        }

        /// <summary>
        /// 指定された指定先アドレスのＳＥトラックを逆アセンブル
        /// </summary>
        public string[] DecodeSE(int trackno, int addr, dynamic option)
        {
            var track = new SETrack(_setting, trackno, addr, _nsfFile);
            return track.Decode(option);
        }





    }
}

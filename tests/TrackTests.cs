/*
 * Tests decoding and encoding end to end against a fresh test NSF in each test. The decoder and
 * encoder share one NsfFile, so bytes written by an encode are what the next decode reads. Option
 * builds the options object that Decode reads. ReadTrack reads a file written by DecodeTracks back
 * into lines. EncodeError edits one line and encodes the result as track 1 at C00 to capture the
 * error message. The later tests check the NsfFile rules beneath this: write spaces, track
 * addresses and the track count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Codeplex.Data;
using Xunit;

namespace Rockman2NsfEditor.Tests
{
  /// <summary>
  /// Decode, Decode all, Encode and Encode files through TrackDecoder and TrackEncoder, joined
  /// as Form1 and Form2 join them, and the NsfFile rules they rest on.
  /// </summary>
  public class TrackTests
  {
    private readonly string _dir = TestNsf.TempDir();
    private readonly dynamic _setting = TestNsf.Setting();
    private readonly NsfFile _nsf;
    private readonly TrackDecoder _decoder;
    private readonly TrackEncoder _encoder;

    public TrackTests()
    {
      // The decoder and encoder are built on the same _nsf, so an encode changes what a later
      // decode sees.
      _nsf = new NsfFile(TestNsf.Write(_dir), _setting);
      _decoder = new TrackDecoder(_nsf, _setting);
      _encoder = new TrackEncoder(_nsf, _setting);
    }

    private static dynamic Option(bool useMnemonic, bool preTab)
    {
      var option = DynamicJson.Parse("{}");
      // Setting a member creates the key, so preTab() and useMnemonic() report it as present.
      option.useMnemonic = useMnemonic;
      option.preTab = preTab;
      return option;
    }

    private static string[] ReadTrack(string file)
    {
      // Splitting on CRLF with None keeps empty entries, so a text ending in an empty line reads
      // back as the same array.
      return File.ReadAllText(file).Split(new[] { "\r\n" }, StringSplitOptions.None);
    }

    private string EncodeError(string[] text, string line, string replacement)
    {
      // Every line equal to the given text is replaced. Each replaced line here is unique in its
      // text.
      var edited = text.Select(l => l == line ? replacement : l).ToArray();
      return Assert.Throws<NsfEditorException>(() => _encoder.EncodeTrack(1, 0xC00, edited)).Message;
    }

    [Fact]
    public void MusicDecodesToLabelledTextAndEncodesBackAtAnotherAddress()
    {
      string[] text = _decoder.DecodeTrack(0, Option(true, true));
      Assert.Equal(TestNsf.MusicText, text);

      // Mnemonics and labels are matched without regard to case.
      _encoder.EncodeTrack(1, 0xC00, text.Select(l => l.ToLower()).ToArray());
      // Track 1's pointer now leads to C00, and decoding restores the original case, labels
      // included.
      Assert.Equal(text, _decoder.DecodeTrack(1, Option(true, true)));

      string[] hex = _decoder.DecodeTrack(0, Option(false, false));
      Assert.Contains("04 02 Label1", hex);
      _encoder.EncodeTrack(2, 0xD00, hex);
      Assert.Equal(hex, _decoder.DecodeTrack(2, Option(false, false)));

      // A channel entry at body offset 0 (NES 8000) is walked and labelled too.
      _nsf.Body[0] = 0x4A;
      _nsf.Body[1] = 0x09;
      // These two bytes are track 0's SQ1 pointer. 00 80 is NES 8000, which is body offset 0,
      // where 4A 09 was just placed.
      _nsf.Body[0xAD7] = 0x00;
      _nsf.Body[0xAD8] = 0x80;
      text = _decoder.DecodeTrack(0, Option(true, true));
      Assert.Contains("SQ1_Entry:", text);
      _encoder.EncodeTrack(3, 0xE00, text);
      Assert.Equal(text, _decoder.DecodeTrack(3, Option(true, true)));
    }

    [Fact]
    public void MusicEncodeErrorsNameTheLine()
    {
      var text = TestNsf.MusicText;
      Assert.Equal("Unknown label reference:Label9", EncodeError(text, "\tLOOP 02 Label1", "\tLOOP 02 Label9"));
      // "05" reads as a hex byte, so the slot where LOOP expects an address gets a byte.
      Assert.Equal("Line 20, Expected value type is Address", EncodeError(text, "\tLOOP 02 Label1", "\tLOOP 02 05"));
      Assert.Equal("Line 17, Unknown opcode:06", EncodeError(text, "\tVOL 05", "\t06 05"));
      Assert.Equal("Line 17, Already defined label:Label1", EncodeError(text, "\tVOL 05", "Label1:"));
      Assert.Equal("No @type declaration", EncodeError(text, "@type=music", ""));
    }

    [Fact]
    public void SoundEffectDecodesAndEncodesToTheSameTextAndBytes()
    {
      string[] text = _decoder.DecodeTrack(1, Option(true, false));
      Assert.Equal(new[] { "; Header", "@type=se", "@attr=01", "", "; Body",
          "TEMPO 08", "DUTY 80", "VENV 0F 01", "5A ; Note", "40 ; Rest", "END", "" }, text);

      // Eleven bytes are one attribute byte and ten body bytes. The copy at C00 must match B40
      // byte for byte.
      Assert.Equal(11, _encoder.EncodeTrack(3, 0xC00, text));
      Assert.Equal(text, _decoder.DecodeTrack(3, Option(true, false)));
      Assert.Equal(_nsf.Body.Skip(0xB40).Take(11), _nsf.Body.Skip(0xC00).Take(11));

      Assert.Equal("Line 7, Cannot convert to byte:ZZ", EncodeError(text, "DUTY 80", "DUTY ZZ"));
      Assert.Equal("Line 8, Expected 2 operand(s)", EncodeError(text, "VENV 0F 01", "VENV 0F"));
      Assert.Equal("No @attr declaration", EncodeError(text, "@attr=01", ""));
    }

    [Fact]
    public void DecodeAllWritesAFileATrackWithRefAndNullFiles()
    {
      List<string> errors;
      // Each track becomes TrackNN(NN)_Type.txt. Track 03 shares track 0's address, so it becomes
      // a ref file. Tracks that fail become null layouts and also add an error line.
      _decoder.DecodeTracks(TestNsf.TrackCount, _dir, Option(true, true), out errors);

      Assert.Equal(TestNsf.MusicText, ReadTrack(Path.Combine(_dir, "Track00(00)_Music.txt")));
      Assert.True(File.Exists(Path.Combine(_dir, "Track01(01)_SE.txt")));
      Assert.Equal("@type=null\r\n\r\n; Invalid track type", File.ReadAllText(Path.Combine(_dir, "Track02(02)_Invalid.txt")));
      Assert.Equal("@type=ref\r\n@reftrack=00", File.ReadAllText(Path.Combine(_dir, "Track03(03)_Ref.txt")));
      Assert.Equal("@type=null\r\n\r\n; Unknown opcode:06", File.ReadAllText(Path.Combine(_dir, "Track04(04)_Music.txt")));
      Assert.Equal(new[] { "; Track02 Invalid track type", "; Track04 Unknown opcode:06" }, errors);
    }

    [Fact]
    public void EncodeFilesLaysOutTheDroppedFilesInTrackOrder()
    {
      List<string> errors;
      _decoder.DecodeTracks(TestNsf.TrackCount, _dir, Option(true, true), out errors);
      var files = Directory.GetFiles(_dir, "*.txt");
      var form = new Form2();
      form.SetupObject(_setting, _nsf, _encoder);
      // The files are dropped in reverse, plus an .nsf. The list must come back ordinally sorted
      // with the .nsf left out. All files share one folder, so sorting by path matches sorting by
      // name.
      TestNsf.Call(form, "Form2_DragDrop", form, TestNsf.Drop(files.Reverse().Concat(new[] { TestNsf.Write(_dir) }).ToArray()));
      var list = TestNsf.Get<ListBox>(form, "listBoxFiles").Items.Cast<string>().ToList();
      Assert.Equal(files.OrderBy(f => f, StringComparer.Ordinal), list);
      // The count is raised in memory, but the result below must report 5 tracks after the files
      // are encoded.
      _nsf.Header[6] = 9;

      Assert.True(_encoder.EncodeTracks(list, out errors));
      _nsf.SaveFile(Path.Combine(_dir, "out.nsf"));

      var result = new NsfFile(Path.Combine(_dir, "out.nsf"), _setting);
      Assert.Equal(TestNsf.TrackCount, result.Count);
      // The ref file makes track 3 point at track 0's address.
      Assert.Equal(result.GetTrackAddr(0), result.GetTrackAddr(3));
      var decoder = new TrackDecoder(result, _setting);
      for (int i = 0; i < TestNsf.TrackCount; i++)
      {
        // Track 3's ref decodes as track 0's music. Tracks whose files are null layouts decode by
        // throwing, and the thrown message must rebuild the same null text.
        string[] expected = i == 3 ? _decoder.DecodeTrack(0, Option(true, true)) : ReadTrack(list[i]);
        try
        {
          Assert.Equal(expected, decoder.DecodeTrack(i, Option(true, true)));
        }
        catch (NsfEditorException e)
        {
          Assert.Equal(expected, AbstractTrack.GetNullDecode(e.Message));
        }
      }
    }

    [Fact]
    public void EncodeFilesRefusesASetThatDoesNotFit()
    {
      var big = Path.Combine(_dir, "big.txt");
      // 0x1000 one-byte note lines cannot fit in a 0x1000-byte body, even before the attribute
      // byte.
      File.WriteAllLines(big, new[] { "@type=se", "@attr=01" }.Concat(Enumerable.Repeat("4A", 0x1000)));

      List<string> errors;
      Assert.False(_encoder.EncodeTracks(new List<string> { big }, out errors));
      // The last error names the track that did not fit.
      Assert.Equal("Error:No enough space. trackno=00", errors.Last());
    }

    [Fact]
    public void WriteByteKeepsToOneSpace()
    {
      // Two spaces are defined, A50–AFF and C00–CFF.
      _setting.space = new[] { new[] { "A50", "AFF" }, new[] { "C00", "CFF" } };
      var nsf = new NsfFile(TestNsf.Write(_dir), _setting);

      nsf.WriteByte(0xA60, 1);
      // Once a write has landed in the first space, a write in the other space throws until
      // InitWriteSetting is called.
      Assert.Throws<NsfEditorOutOfBoundsException>(() => nsf.WriteByte(0xC10, 1));
      nsf.InitWriteSetting();
      nsf.WriteByte(0xC10, 1);
      nsf.InitWriteSetting();
      // After a fresh reset, B10 lies in neither space, so even a first write there throws.
      Assert.Throws<NsfEditorOutOfBoundsException>(() => nsf.WriteByte(0xB10, 1));
    }

    [Fact]
    public void SetTrackAddrAndGetTrackAddrAgree()
    {
      _nsf.SetTrackAddr(2, 0xC00);
      Assert.Equal(0xC00, _nsf.GetTrackAddr(2));
      // The flagged form must be read back with the same flag.
      _nsf.SetTrackAddr(1, 0xF00, true);
      Assert.Equal(0xF00, _nsf.GetTrackAddr(1, true));
      // The copy takes track 0's 11-byte header (attribute and five pointers) to F00, so its SQ1
      // pointer still leads to AE1.
      Array.Copy(_nsf.Body, 0xAD6, _nsf.Body, 0xF00, 11);
      Assert.Equal(0xAE1, _nsf.GetChannelEntryAddr(1, NsfFile.ChannelType.SQ1, true));

      // This layout keeps low, high and bank bytes in separate tables at A50, A60 and A70, each
      // indexed by track number.
      var split = DynamicJson.Parse("{\"music_attr\":\"0F\",\"track_addr_type\":\"HL\",\"track_addr_low\":\"A50\",\"track_addr_high\":\"A60\",\"track_addr_bank\":\"A70\"}");
      var nsf = new NsfFile(TestNsf.Write(_dir), split);
      nsf.SetTrackAddr(1, 0x5000);
      // Track 1's bank byte sits at A70 + 1.
      Assert.Equal(4, nsf.Body[0xA71]);
      Assert.Equal(0x5000, nsf.GetTrackAddr(1));
    }
  }
}

/*
 * Builds test inputs: a unique temp folder, a five-track NSF, and the setting that the shipped
 * setting.json gives. Write lays out a 128-byte header followed by a 0x1000-byte body. Put places
 * pieces back to back, and Ptr builds 2-byte pointers. MusicText is the expected mnemonic, tabbed
 * decode of track 0. Get, Call and Drop reach the forms' private fields and handlers through
 * reflection.
 */
using System;
using System.IO;
using System.Reflection;
using Codeplex.Data;

namespace Rockman2NsfEditor.Tests
{
  /// <summary>
  /// Writes a small NSF in the layout that the shipped setting.json describes, and reaches the
  /// forms' handlers and controls as Windows Forms does.
  /// </summary>
  static class TestNsf
  {
    /// <summary>
    /// Written into header byte 6, the byte that TrackTests later changes.
    /// </summary>
    public const int TrackCount = 5;

    // Track 0 decoded with mnemonics and tabs.
    public static readonly string[] MusicText = {
      "; Header", "@type=music", "@SQ1=SQ1_Entry", "@SQ2=null", "@TRI=null", "@NOI=null", "",
      "; Modulation Definition", "@MODDEF=01 02 03 04", "",
      "; Body", "SQ1_Entry:", "\tTEMPO 10", "\tMOD 00", "\t4A ; Note", "Label1:", "\tVOL 05",
      "\t40 ; Rest", "\t4C ; Note", "\tLOOP 02 Label1", "\tEND", "" };

    /// <summary>
    /// Each call parses the file again, so a test may change its copy (for example the space key)
    /// without affecting other tests.
    /// </summary>
    public static dynamic Setting()
    {
      // As Form1_Shown reads it.
      return DynamicJson.Parse(File.ReadAllText(Program.ExecDirectoryPath + "setting.json"));
    }

    public static string TempDir()
    {
      // The "N" format gives 32 hex digits without dashes, so each test gets its own folder.
      var dir = Path.Combine(Path.GetTempPath(), "nsfeditor-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    /// <summary>
    /// Tracks: 00 music at AD6, 01 SE at B40, 02 invalid, 03 music at AD6 again, 04 music with the
    /// unknown opcode 06 at B60.
    /// </summary>
    public static string Write(string dir)
    {
      var body = new byte[0x1000];
      // The pointer table at A50 has one 2-byte entry per track, running A50 to A59. Entry 02 is
      // zero, so that track is invalid. Entry 03 repeats 00's AD6, so that track decodes as a ref.
      Put(body, 0xA50, Ptr(0xAD6), Ptr(0xB40), new byte[2], Ptr(0xAD6), Ptr(0xB60));
      // Track 0 is: attribute 0F at AD6, SQ1 pointer at AD7 to AE1, three zero channel pointers,
      // and a pointer to AEF. Then come the bytes at AE1, a loop target of AE6 (Label1, five bytes
      // into the channel), END 09, and the four MODDEF bytes at AEF.
      Put(body, 0xAD6, new byte[] { 0x0F }, Ptr(0xAE1), new byte[6], Ptr(0xAEF),
          new byte[] { 0x00, 0x10, 0x08, 0x00, 0x4A, 0x03, 0x05, 0x40, 0x4C, 0x04, 0x02 }, Ptr(0xAE6),
          new byte[] { 0x09, 0x01, 0x02, 0x03, 0x04 });
      // The 11 bytes are attribute 01 followed by the body that
      // SoundEffectDecodesAndEncodesToTheSameTextAndBytes expects.
      Put(body, 0xB40, new byte[] { 0x01, 0x00, 0x08, 0x02, 0x80, 0x07, 0x0F, 0x01, 0x5A, 0x40, 0x09 });
      // B60 + 1 + 2 + 8 = B6B, so SQ1 starts right at the 06 that makes decoding fail.
      Put(body, 0xB60, new byte[] { 0x0F }, Ptr(0xB6B), new byte[8], new byte[] { 0x06, 0x09 });
      var header = new byte[128];
      // The header holds the "NESM" magic, 0x1A, version 1 and the track count; the rest stays
      // zero.
      Put(header, 0, new byte[] { (byte)'N', (byte)'E', (byte)'S', (byte)'M', 0x1A, 1, TrackCount });
      var path = Path.Combine(dir, "test.nsf");
      using (var fs = File.Create(path))
      {
        fs.Write(header, 0, 128);
        fs.Write(body, 0, body.Length);
      }
      return path;
    }

    static byte[] Ptr(int offset)
    {
      // The low byte comes first. The high byte adds the 0x8000 base, so AD6 becomes D6 8A.
      return new[] { (byte)(offset & 0xFF), (byte)((offset + 0x8000) >> 8) };
    }

    static void Put(byte[] buf, int at, params byte[][] parts)
    {
      // Each part starts where the previous one ended. A part that runs past the buffer end makes
      // CopyTo throw.
      foreach (var p in parts)
      {
        p.CopyTo(buf, at);
        at += p.Length;
      }
    }

    public static T Get<T>(object form, string field)
    {
      // A wrong field name makes GetField return null, and the call fails with a
      // NullReferenceException.
      return (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    public static void Call(object form, string handler, object sender, EventArgs e)
    {
      form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new[] { sender, e });
    }

    public static System.Windows.Forms.DragEventArgs Drop(params string[] files)
    {
      var data = new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.FileDrop, files);
      // Copy is allowed and the current effect is None, the same as a drop that has not been
      // handled yet.
      return new System.Windows.Forms.DragEventArgs(data, 0, 0, 0, System.Windows.Forms.DragDropEffects.Copy, System.Windows.Forms.DragDropEffects.None);
    }
  }
}

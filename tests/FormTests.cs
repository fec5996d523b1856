/*
 * Drives Form1 the way Windows Forms would, by calling its private handlers through reflection
 * with a sender and event args and then reading its private controls by field name. xUnit builds a
 * new instance for each test, so every test gets its own temp folder and a fresh Form1 on which
 * Form1_Shown has already run. Renaming a handler or control field in Form1 breaks these tests
 * only when they run. DropAndDecode chains the three steps that most tests need: drop a file,
 * select a track and decode it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Rockman2NsfEditor.Tests
{
  /// <summary>
  /// The jobs that run through Form1 (under Xvfb), its handlers called as Windows Forms calls them.
  /// </summary>
  public class FormTests
  {
    private readonly string _dir = TestNsf.TempDir();
    private readonly Form1 _form = new Form1();

    public FormTests()
    {
      // Form1_Shown runs first, as it would when the form is shown, because the later handlers
      // rely on what it sets up.
      TestNsf.Call(_form, "Form1_Shown", _form, EventArgs.Empty);
    }

    private T Get<T>(string field)
    {
      return TestNsf.Get<T>(_form, field);
    }

    /// <summary>
    /// Each call drops the file again, so the track lists are rebuilt before the track is selected.
    /// </summary>
    private string[] DropAndDecode(string nsf, int track)
    {
      TestNsf.Call(_form, "Form1_DragDrop", _form, TestNsf.Drop(nsf));
      Get<ComboBox>("cbSelectTrack").SelectedIndex = track;
      TestNsf.Call(_form, "btnDecode_Click", _form, EventArgs.Empty);
      return Get<TextBox>("textBoxSoundData").Lines;
    }

    [Fact]
    public void DroppingAnNsfListsItsTracks()
    {
      TestNsf.Call(_form, "Form1_DragDrop", _form, TestNsf.Drop(TestNsf.Write(_dir)));

      // Items read track number, type and hex address. Track 02's pointer is two zero bytes, which
      // is -0x8000 once Ptr's 0x8000 base is taken off; as 32-bit hex that shows as FFFF8000.
      Assert.Equal(new object[] { "00:Music:AD6", "01:SE:B40", "02:Invalid:FFFF8000", "03:Music:AD6", "04:Music:B60" },
          Get<ComboBox>("cbSelectTrack").Items.Cast<object>().ToArray());
      Assert.Equal(new object[] { "00", "01", "02", "03", "04" }, Get<ComboBox>("cbWriteTrack").Items.Cast<object>().ToArray());
      // After a drop, the write address box holds track 0's address.
      Assert.Equal("AD6", Get<TextBox>("textBoxWriteAddr").Text);
      Assert.True(Get<Button>("btnDecode").Enabled && Get<Button>("btnEncodeFiles").Enabled && Get<Button>("btnPlay").Enabled);
    }

    [Fact]
    public void DecodeHonoursTheOptionsAndShowsTheNullLayoutOnFailure()
    {
      var nsf = TestNsf.Write(_dir);
      Get<CheckBox>("checkUseMnemonic").Checked = false;
      Get<CheckBox>("checkInsertTab").Checked = false;
      // With both options off, the loop line shows raw hex but keeps its label operand.
      Assert.Contains("04 02 Label1", DropAndDecode(nsf, 0));

      // Track 04 hits opcode 06. The decode failure shows the null layout with the message instead
      // of throwing.
      Assert.Equal(new[] { "@type=null", "", "; Unknown opcode:06" }, DropAndDecode(nsf, 4));
    }

    [Fact]
    public void DroppingATextLoadsItAsUtf8()
    {
      var txt = Path.Combine(_dir, "track.txt");
      // File.WriteAllText writes UTF-8. The Japanese text checks that the drop reads it back as
      // UTF-8, and the "\n" must come back unchanged.
      File.WriteAllText(txt, "@type=null\n; ロックマン");

      TestNsf.Call(_form, "Form1_DragDrop", _form, TestNsf.Drop(txt));

      Assert.Equal("@type=null\n; ロックマン", Get<TextBox>("textBoxSoundData").Text);
    }

    [Fact]
    public void EncodeSavesTmpNsfAndLeavesTheDroppedFile()
    {
      var nsf = TestNsf.Write(_dir);
      var before = File.ReadAllBytes(nsf);
      var text = DropAndDecode(nsf, 0);
      Get<ComboBox>("cbWriteTrack").SelectedIndex = 1;
      Get<TextBox>("textBoxWriteAddr").Text = "C00";

      TestNsf.Call(_form, "btnEncode_Click", _form, EventArgs.Empty);

      // The dropped file's bytes are unchanged; the encoded result goes to _tmp_.nsf in the
      // executable's folder.
      Assert.Equal(before, File.ReadAllBytes(nsf));
      // Track 1 of _tmp_.nsf decodes to track 0's text, and the track list now shows it at C00.
      Assert.Equal(text, DropAndDecode(Program.ExecDirectoryPath + "_tmp_.nsf", 1));
      Assert.Equal("01:Music:C00", Get<ComboBox>("cbSelectTrack").Items[1]);
    }

    [Fact]
    public void EncodeShowsABadAddressOrATrackThatDoesNotFitInAMessage()
    {
      DropAndDecode(TestNsf.Write(_dir), 0);
      // "ZZ" is not hex and "" is empty. "FF8" parses, but track 0 does not fit there. Each must
      // show exactly one message.
      foreach (var addr in new[] { "ZZ", "", "FF8" })
      {
        Get<TextBox>("textBoxWriteAddr").Text = addr;
        int shown = 0;
        // The message stays open for the whole handler call, so a timer is used to close it. The
        // tick closes, and counts, every open form other than _form.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
          foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != _form).ToArray())
          {
            shown++;
            f.Close();
          }
        };
        timer.Start();
        TestNsf.Call(_form, "btnEncode_Click", _form, EventArgs.Empty);
        timer.Stop();
        Assert.Equal(1, shown);
      }
    }

    [Fact]
    public void PlayStartsTheNamedPlayerOnlyWhenOneIsSet()
    {
      var nsf = TestNsf.Write(_dir);
      var player = Path.Combine(_dir, "player.sh");
      // The script writes its arguments next to itself, so the ".args" file shows both that the
      // player started and what it was given.
      File.WriteAllText(player, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
      System.Diagnostics.Process.Start("chmod", "+x " + player).WaitForExit();
      DropAndDecode(nsf, 0);
      TestNsf.Call(_form, "btnEncode_Click", _form, EventArgs.Empty);
      // A new drop plays the dropped file again, not the earlier file's _tmp_.nsf.
      TestNsf.Call(_form, "Form1_DragDrop", _form, TestNsf.Drop(nsf));
      Get<ComboBox>("cbWriteTrack").SelectedIndex = 2;
      var setting = Get<object>("_setting");

      ((dynamic)setting).player = new[] { player, "%file% %trackno% %trackno+1%" };
      TestNsf.Call(_form, "btnPlay_Click", _form, EventArgs.Empty);
      // The loop waits up to 100 × 100 ms for the file. The extra 200 ms lets echo finish writing.
      for (int i = 0; i < 100 && !File.Exists(player + ".args"); i++) Thread.Sleep(100);
      Thread.Sleep(200);
      Assert.Equal(nsf + " 2 3\n", File.ReadAllText(player + ".args"));

      // The replacement setting has no player key. The test passes if this click starts nothing
      // and does not throw.
      typeof(Form1).GetField("_setting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
          .SetValue(_form, Codeplex.Data.DynamicJson.Parse("{\"music_attr\": \"0F\"}"));
      TestNsf.Call(_form, "btnPlay_Click", _form, EventArgs.Empty);
    }

    [Fact]
    public void TheStatusBarShowsTheCaretLineAndCtrlASelectsAll()
    {
      var box = Get<TextBox>("textBoxSoundData");
      box.Lines = new[] { "a", "b", "c" };
      box.SelectionStart = box.Text.IndexOf('c');

      // The caret sits on "c", the third line, and the status bar counts lines from 1.
      TestNsf.Call(_form, "textBoxSoundData_KeyUp", box, new KeyEventArgs(Keys.Right));
      Assert.Equal("Line:3", Get<ToolStripStatusLabel>("tsslLineNum").Text);

      TestNsf.Call(_form, "textBoxSoundData_KeyDown", box, new KeyEventArgs(Keys.Control | Keys.A));
      Assert.Equal(box.Text, box.SelectedText);
    }
  }
}

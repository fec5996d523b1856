/*
 * Main editor window for one NSF file's music tracks. Loading settings from setting.json on Shown
 * comes first, because dropping an NSF builds the file, decoder and encoder objects from those
 * settings. Dropping an NSF also fills both track lists and enables the action buttons. The other
 * handlers depend on those objects, and their buttons stay disabled until then. Decoding turns a
 * track into text lines in the editor, or writes every track to a folder. Encoding writes the
 * editor's lines into the in-memory file at a hex address and saves a temporary copy, which Play
 * hands to an external player.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;

namespace Rockman2NsfEditor
{
  public class Form1 : Form
  {
    private const int EM_LINEINDEX = 187;
    private const int EM_LINEFROMCHAR = 201;

    [DllImport("User32.Dll", EntryPoint = "SendMessage")]
    private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

    /// <summary>
    /// Parsed JSON settings, shared with NsfFile, the decoder, the encoder and Form2; Play reads
    /// its player entry.
    /// </summary>
    private dynamic _setting;

    private string _nsfFileName;
    /// <summary>
    /// In-memory image of the dropped file; encodes change it, and only the temporary copy is
    /// written to disk.
    /// </summary>
    private NsfFile _nsfFile;

    private TrackDecoder _trackDecoder;
    private TrackEncoder _trackEncoder;

    private Button btnDecode;
    private ComboBox cbSelectTrack;
    private TextBox textBoxSoundData;
    private CheckBox checkUseMnemonic;
    private CheckBox checkInsertTab;
    private Button btnDecodeAll;
    private FolderBrowserDialog folderBrowserDialogAllDecode;
    private Button btnEncode;
    private Button btnEncodeFiles;
    private Button btnPlay;
    private ComboBox cbWriteTrack;
    private TextBox textBoxWriteAddr;
    private Label label1;
    private StatusStrip statusStrip1;
    private ToolStripStatusLabel tsslLineNum;
    private CheckBox checkLastBank;

    /// <summary>
    /// Null until an encode succeeds, and reset to null on each new NSF drop. While set, Play uses
    /// this edited copy instead of the dropped file.
    /// </summary>
    private string _tmpNsfFileName = null;

    private IContainer components = null;

    public Form1()
    {
      InitializeComponent();
    }

    private void Form1_DragEnter(object sender, DragEventArgs e)
    {
      // Only a single existing file ending in .nsf or .txt (any case) gets the Copy effect;
      // otherwise the effect stays None and no drop follows.
      if (e.Data.GetDataPresent(DataFormats.FileDrop))
      {
        var strs= ((string[])e.Data.GetData(DataFormats.FileDrop));
        if (strs.Length == 1)
        {
          var str = strs[0];
          if (File.Exists(str) && (Path.GetExtension(str).ToLower() == ".nsf" || Path.GetExtension(str).ToLower()==".txt"))
          {
            e.Effect = DragDropEffects.Copy;
          }
        }
      }
    }

    private void Form1_DragDrop(object sender, DragEventArgs e)
    {
      var strs = ((string[])e.Data.GetData(DataFormats.FileDrop));
      // Any file that is not .nsf (so a .txt, as DragEnter allows) is read as UTF-8 text into the
      // editor without touching the loaded NSF.
      if (Path.GetExtension(strs[0]).ToLower() == ".nsf")
      {
        _nsfFileName = strs[0];
        _tmpNsfFileName = null;
        _nsfFile = new NsfFile(_nsfFileName, _setting);
        _trackDecoder = new TrackDecoder(_nsfFile, _setting);
        _trackEncoder = new TrackEncoder(_nsfFile, _setting);

        btnDecode.Enabled = true;
        btnDecodeAll.Enabled = true;
        btnEncode.Enabled = true;
        btnEncodeFiles.Enabled = true;
        btnPlay.Enabled = true;

        cbSelectTrack.Items.Clear();
        var trackList = _trackDecoder.GetTrackList();
        cbSelectTrack.Items.AddRange(trackList);
        cbSelectTrack.SelectedIndex = 0;

        cbWriteTrack.Items.Clear();
        // The write list has one two-digit hex entry per listed track, for example 3 tracks give
        // "00", "01", "02".
        for (int i = 0; i < cbSelectTrack.Items.Count; i++)
        {
            cbWriteTrack.Items.Add(i.ToString("X2"));
        }
        cbWriteTrack.SelectedIndex = 0;

        // The default write address is track 0's address shown in hex, matching how Encode parses
        // the box.
        textBoxWriteAddr.Text = _nsfFile.GetTrackAddr(0, false).ToString("X");
      }
      else
      {
        using (StreamReader sr = new StreamReader(strs[0], System.Text.Encoding.GetEncoding("UTF-8")))
        {
          textBoxSoundData.Text = sr.ReadToEnd();
        }
      }
    }

    private void Form1_Shown(object sender, EventArgs e)
    {
      var str = "";
      using (StreamReader sr = new StreamReader(Program.ExecDirectoryPath +
            "setting.json", System.Text.Encoding.GetEncoding("UTF-8")))
      {
        str = sr.ReadToEnd();
      }
      _setting = Codeplex.Data.DynamicJson.Parse(str);
    }

    private void btnDecode_Click(object sender, EventArgs e)
    {
      string[] strs;
      // The options object starts as empty JSON, and the decoder options are added as dynamic
      // properties.
      var option = Codeplex.Data.DynamicJson.Parse("{}");
      option.useMnemonic = checkUseMnemonic.Checked;
      option.preTab = checkInsertTab.Checked;
      try
      {
        strs = _trackDecoder.DecodeTrack(cbSelectTrack.SelectedIndex, option);
      }
      catch (NsfEditorException ex)
      {
        // A decode error still fills the editor, with GetNullDecode's lines built from the
        // message.
        strs = AbstractTrack.GetNullDecode(ex.Message);
      }

      textBoxSoundData.Text = "";
      textBoxSoundData.Lines = strs;
    }

    private void btnAllDecode_Click(object sender, EventArgs e)
    {
      if (folderBrowserDialogAllDecode.ShowDialog() != DialogResult.OK)
      {
        return;
      }

      var folder = folderBrowserDialogAllDecode.SelectedPath;

      var option = Codeplex.Data.DynamicJson.Parse("{}");
      option.useMnemonic = checkUseMnemonic.Checked;
      option.preTab = checkInsertTab.Checked;
      // The checkbox is created checked and disabled, so this is true as the form stands.
      option.lastBank = checkLastBank.Checked;

      List<string> resStr;
      // The decoded lines come back through resStr for display, and the per-track output goes to
      // the chosen folder.
      _trackDecoder.DecodeTracks(cbSelectTrack.Items.Count, folder, option, out resStr);

      textBoxSoundData.Lines = resStr.ToArray();
      MessageBox.Show("Decode done!");
    }

    private void btnPlay_Click(object sender, EventArgs e)
    {
      // With DynamicJson, calling player() tests whether the key exists. Entry 0 is the player
      // path and entry 1 the argument template; a missing key or missing file makes Play do
      // nothing.
      string playerName = _setting.player() ? (string)_setting.player[0] : null;

      if (playerName == null)
      {
        return;
      }

      if (!File.Exists(playerName))
      {
        return;
      }

      string option = _setting.player[1];

      // Selected index 2 gives "%trackno%" → "2" and "%trackno+1%" → "3". The first pattern is not
      // part of the second, so the order is harmless.
      option = option.Replace("%file%", _tmpNsfFileName == null ? _nsfFileName : _tmpNsfFileName);
      option = option.Replace("%trackno%", cbWriteTrack.SelectedIndex.ToString());
      option = option.Replace("%trackno+1%", (cbWriteTrack.SelectedIndex + 1).ToString());

      System.Diagnostics.Process.Start(playerName, option);
    }

    private void btnEncode_Click(object sender, EventArgs e)
    {
      try
      {
        // The address box is read as hex, so "8A50" is 0x8A50.
        _trackEncoder.EncodeTrack(cbWriteTrack.SelectedIndex, Convert.ToInt32(textBoxWriteAddr.Text, 16), textBoxSoundData.Lines);
        // The temporary path is set only after EncodeTrack returns without an exception, and the
        // same _tmp_.nsf in the program folder is overwritten each time.
        _tmpNsfFileName = Program.ExecDirectoryPath + "_tmp_.nsf";
        _nsfFile.SaveFile(_tmpNsfFileName);
      }
      catch (Exception ex) when (ex is NsfEditorException || ex is NsfEditorOutOfBoundsException || ex is FormatException || ex is ArgumentException)
      {
        // A bad track text, a write past the file's space, or an address box that is not hex, is
        // empty or starts with a minus sign.
        MessageBox.Show(ex.Message);
      }
    }

    private void textBoxSoundData_KeyUp(object sender, KeyEventArgs e)
    {
      // The line shown in the status bar is one-based, taken from the caret position. It counts from
      // the first line's index, which is 0 on Windows and 1 under Mono.
      int index = ((TextBox)sender).SelectionStart;
      int line = ((TextBox)sender).GetLineFromCharIndex(index) - ((TextBox)sender).GetLineFromCharIndex(0) + 1;
      tsslLineNum.Text = "Line:" + line;
    }

    /// <summary>
    /// Same calculation as on key-up, so a click also updates the line counter.
    /// </summary>
    private void textBoxSoundData_MouseUp(object sender, MouseEventArgs e)
    {
      int index = ((TextBox)sender).SelectionStart;
      int line = ((TextBox)sender).GetLineFromCharIndex(index) - ((TextBox)sender).GetLineFromCharIndex(0) + 1;
      tsslLineNum.Text = "Line:" + line;
    }

    private void textBoxSoundData_KeyDown(object sender, KeyEventArgs e)
    {
      //Ctrl+Aで全選択を有効にする
      if (e.Control == true && e.KeyCode == Keys.A)
      {
        ((TextBox)sender).SelectAll();
      }
    }

    private void btnEncodeFiles_Click(object sender, EventArgs e)
    {
      Form2 form = new Form2();
      // Form2 gets the same settings, file and encoder, so its encodes change this window's
      // in-memory file; it is shown modally.
      form.SetupObject(_setting, _nsfFile, _trackEncoder);
      form.ShowDialog();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.btnDecode = new System.Windows.Forms.Button();
      this.cbSelectTrack = new System.Windows.Forms.ComboBox();
      this.textBoxSoundData = new System.Windows.Forms.TextBox();
      this.checkUseMnemonic = new System.Windows.Forms.CheckBox();
      this.checkInsertTab = new System.Windows.Forms.CheckBox();
      this.btnDecodeAll = new System.Windows.Forms.Button();
      this.folderBrowserDialogAllDecode = new System.Windows.Forms.FolderBrowserDialog();
      this.btnEncode = new System.Windows.Forms.Button();
      this.btnEncodeFiles = new System.Windows.Forms.Button();
      this.btnPlay = new System.Windows.Forms.Button();
      this.cbWriteTrack = new System.Windows.Forms.ComboBox();
      this.textBoxWriteAddr = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.statusStrip1 = new System.Windows.Forms.StatusStrip();
      this.tsslLineNum = new System.Windows.Forms.ToolStripStatusLabel();
      this.checkLastBank = new System.Windows.Forms.CheckBox();
      this.statusStrip1.SuspendLayout();
      this.SuspendLayout();
      // 
      // btnDecode
      // 
      this.btnDecode.Enabled = false;
      this.btnDecode.Location = new System.Drawing.Point(12, 12);
      this.btnDecode.Name = "btnDecode";
      this.btnDecode.Size = new System.Drawing.Size(75, 23);
      this.btnDecode.TabIndex = 0;
      this.btnDecode.Text = "Decode";
      this.btnDecode.UseVisualStyleBackColor = true;
      this.btnDecode.Click += new System.EventHandler(this.btnDecode_Click);
      // 
      // cbSelectTrack
      // 
      this.cbSelectTrack.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbSelectTrack.FormattingEnabled = true;
      this.cbSelectTrack.Location = new System.Drawing.Point(12, 41);
      this.cbSelectTrack.Name = "cbSelectTrack";
      this.cbSelectTrack.Size = new System.Drawing.Size(156, 20);
      this.cbSelectTrack.TabIndex = 1;
      // 
      // textBoxSoundData
      // 
      this.textBoxSoundData.AcceptsTab = true;
      this.textBoxSoundData.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.textBoxSoundData.Font = new System.Drawing.Font("ＭＳ ゴシック", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
      this.textBoxSoundData.Location = new System.Drawing.Point(13, 76);
      this.textBoxSoundData.Multiline = true;
      this.textBoxSoundData.Name = "textBoxSoundData";
      this.textBoxSoundData.ScrollBars = System.Windows.Forms.ScrollBars.Both;
      this.textBoxSoundData.Size = new System.Drawing.Size(560, 287);
      this.textBoxSoundData.TabIndex = 2;
      this.textBoxSoundData.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxSoundData_KeyDown);
      this.textBoxSoundData.KeyUp += new System.Windows.Forms.KeyEventHandler(this.textBoxSoundData_KeyUp);
      this.textBoxSoundData.MouseUp += new System.Windows.Forms.MouseEventHandler(this.textBoxSoundData_MouseUp);
      // 
      // checkUseMnemonic
      // 
      this.checkUseMnemonic.AutoSize = true;
      this.checkUseMnemonic.Checked = true;
      this.checkUseMnemonic.CheckState = System.Windows.Forms.CheckState.Checked;
      this.checkUseMnemonic.Location = new System.Drawing.Point(174, 12);
      this.checkUseMnemonic.Name = "checkUseMnemonic";
      this.checkUseMnemonic.Size = new System.Drawing.Size(157, 16);
      this.checkUseMnemonic.TabIndex = 3;
      this.checkUseMnemonic.Text = "Use mnemonic for opcode";
      this.checkUseMnemonic.UseVisualStyleBackColor = true;
      // 
      // checkInsertTab
      // 
      this.checkInsertTab.AutoSize = true;
      this.checkInsertTab.Checked = true;
      this.checkInsertTab.CheckState = System.Windows.Forms.CheckState.Checked;
      this.checkInsertTab.Location = new System.Drawing.Point(174, 34);
      this.checkInsertTab.Name = "checkInsertTab";
      this.checkInsertTab.Size = new System.Drawing.Size(73, 16);
      this.checkInsertTab.TabIndex = 4;
      this.checkInsertTab.Text = "Insert tab";
      this.checkInsertTab.UseVisualStyleBackColor = true;
      // 
      // btnDecodeAll
      // 
      this.btnDecodeAll.Enabled = false;
      this.btnDecodeAll.Location = new System.Drawing.Point(93, 12);
      this.btnDecodeAll.Name = "btnDecodeAll";
      this.btnDecodeAll.Size = new System.Drawing.Size(75, 23);
      this.btnDecodeAll.TabIndex = 5;
      this.btnDecodeAll.Text = "Decode all";
      this.btnDecodeAll.UseVisualStyleBackColor = true;
      this.btnDecodeAll.Click += new System.EventHandler(this.btnAllDecode_Click);
      // 
      // btnEncode
      // 
      this.btnEncode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.btnEncode.Enabled = false;
      this.btnEncode.Location = new System.Drawing.Point(451, 8);
      this.btnEncode.Name = "btnEncode";
      this.btnEncode.Size = new System.Drawing.Size(59, 23);
      this.btnEncode.TabIndex = 6;
      this.btnEncode.Text = "Encode";
      this.btnEncode.UseVisualStyleBackColor = true;
      this.btnEncode.Click += new System.EventHandler(this.btnEncode_Click);
      // 
      // btnEncodeFiles
      // 
      this.btnEncodeFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.btnEncodeFiles.Enabled = false;
      this.btnEncodeFiles.Location = new System.Drawing.Point(354, 8);
      this.btnEncodeFiles.Name = "btnEncodeFiles";
      this.btnEncodeFiles.Size = new System.Drawing.Size(91, 23);
      this.btnEncodeFiles.TabIndex = 7;
      this.btnEncodeFiles.Text = "Encode files";
      this.btnEncodeFiles.UseVisualStyleBackColor = true;
      this.btnEncodeFiles.Click += new System.EventHandler(this.btnEncodeFiles_Click);
      // 
      // btnPlay
      // 
      this.btnPlay.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.btnPlay.Enabled = false;
      this.btnPlay.Location = new System.Drawing.Point(514, 8);
      this.btnPlay.Name = "btnPlay";
      this.btnPlay.Size = new System.Drawing.Size(59, 23);
      this.btnPlay.TabIndex = 8;
      this.btnPlay.Text = "Play";
      this.btnPlay.UseVisualStyleBackColor = true;
      this.btnPlay.Click += new System.EventHandler(this.btnPlay_Click);
      // 
      // cbWriteTrack
      // 
      this.cbWriteTrack.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbWriteTrack.FormattingEnabled = true;
      this.cbWriteTrack.Location = new System.Drawing.Point(451, 41);
      this.cbWriteTrack.Name = "cbWriteTrack";
      this.cbWriteTrack.Size = new System.Drawing.Size(59, 20);
      this.cbWriteTrack.TabIndex = 9;
      // 
      // textBoxWriteAddr
      // 
      this.textBoxWriteAddr.Location = new System.Drawing.Point(516, 42);
      this.textBoxWriteAddr.Name = "textBoxWriteAddr";
      this.textBoxWriteAddr.Size = new System.Drawing.Size(57, 19);
      this.textBoxWriteAddr.TabIndex = 10;
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(342, 49);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(103, 12);
      this.label1.TabIndex = 11;
      this.label1.Text = "Writing Track/Addr";
      // 
      // statusStrip1
      // 
      this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsslLineNum});
      this.statusStrip1.Location = new System.Drawing.Point(0, 366);
      this.statusStrip1.Name = "statusStrip1";
      this.statusStrip1.Size = new System.Drawing.Size(585, 23);
      this.statusStrip1.TabIndex = 12;
      this.statusStrip1.Text = "statusStrip1";
      // 
      // tsslLineNum
      // 
      this.tsslLineNum.Name = "tsslLineNum";
      this.tsslLineNum.Size = new System.Drawing.Size(44, 18);
      this.tsslLineNum.Text = "Line:1";
      // 
      // checkLastBank
      // 
      this.checkLastBank.AutoSize = true;
      this.checkLastBank.Checked = true;
      this.checkLastBank.CheckState = System.Windows.Forms.CheckState.Checked;
      this.checkLastBank.Enabled = false;
      this.checkLastBank.Location = new System.Drawing.Point(174, 56);
      this.checkLastBank.Name = "checkLastBank";
      this.checkLastBank.Size = new System.Drawing.Size(154, 16);
      this.checkLastBank.TabIndex = 13;
      this.checkLastBank.Text = "Assign C000 to last bank";
      this.checkLastBank.UseVisualStyleBackColor = true;
      // 
      // Form1
      // 
      this.AllowDrop = true;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(585, 389);
      this.Controls.Add(this.checkLastBank);
      this.Controls.Add(this.statusStrip1);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.textBoxWriteAddr);
      this.Controls.Add(this.cbWriteTrack);
      this.Controls.Add(this.btnPlay);
      this.Controls.Add(this.btnEncodeFiles);
      this.Controls.Add(this.btnEncode);
      this.Controls.Add(this.btnDecodeAll);
      this.Controls.Add(this.checkInsertTab);
      this.Controls.Add(this.checkUseMnemonic);
      this.Controls.Add(this.textBoxSoundData);
      this.Controls.Add(this.cbSelectTrack);
      this.Controls.Add(this.btnDecode);
      this.Name = "Form1";
      this.Text = "ROCKMAN 2 NSF EDITOR";
      this.Shown += new System.EventHandler(this.Form1_Shown);
      this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Form1_DragDrop);
      this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form1_DragEnter);
      this.statusStrip1.ResumeLayout(false);
      this.statusStrip1.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}

/*
 * Lets the user drop track text files and encode them into the loaded NSF, then save the result
 * under a chosen name. SetupObject must be called before Encode is clicked, because
 * btnEncode_Click uses the encoder and NsfFile it stores. Each drop rebuilds the list from the
 * dropped .txt files in file-name order. Encode passes that list to EncodeTracks and shows its
 * messages. The NsfFile is saved only when the encoder reports success and the save dialog is
 * confirmed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;

namespace Rockman2NsfEditor
{
  public class Form2 : Form
  {
    private dynamic _setting;
    private NsfFile _nsfFile;
    private TrackEncoder _trackEncoder;

    private ListBox listBoxFiles;
    private Button btnEncode;
    private TextBox textBoxMessage;
    private Label label1;
    private SaveFileDialog saveFileDialogNsf;

    private IContainer components = null;

    public Form2()
    {
      InitializeComponent();
    }

    /// <summary>
    /// The NsfFile given here is the one that btnEncode_Click saves. The tests build the encoder on
    /// that same NsfFile, so its writes reach the saved file.
    /// </summary>
    public void SetupObject(dynamic setting, NsfFile nsfFile, TrackEncoder trackEncoder)
    {
      _setting = setting;
      _nsfFile = nsfFile;
      _trackEncoder = trackEncoder;
    }

    private void Form2_DragEnter(object sender, DragEventArgs e)
    {
      // Only file drops get the Copy effect. Other dragged data keeps the effect it came with.
      if (e.Data.GetDataPresent(DataFormats.FileDrop))
      {
        e.Effect = DragDropEffects.Copy;
      }
    }

    private void Form2_DragDrop(object sender, DragEventArgs e)
    {
      // The dropped .txt files replace the list, sorted by name so that the TrackNN(XX)_Type.txt
      // files of Decode all come in track order.
      var strs = ((string[])e.Data.GetData(DataFormats.FileDrop));
      // Clearing first makes each drop replace the list. Folders, missing paths and other
      // extensions are dropped without a message, and extensions are matched case-insensitively.
      // The ordinal sort uses only the file name, so "Track00(00)_Music.txt" comes before
      // "Track01(01)_SE.txt" even when they come from different folders.
      listBoxFiles.Items.Clear();
      listBoxFiles.Items.AddRange(strs
          .Where(s => File.Exists(s) && Path.GetExtension(s).ToLower() == ".txt")
          .OrderBy(s => Path.GetFileName(s), StringComparer.Ordinal)
          .ToArray());
    }

    private void btnEncode_Click(object sender, EventArgs e)
    {
      List<string> errMsgs;
      bool ok;
      try
      {
        // Files go to the encoder in the order the list shows them.
        ok = _trackEncoder.EncodeTracks(listBoxFiles.Items.Cast<string>().ToList(), out errMsgs);
      }
      catch (NsfEditorException ex)
      {
        // An exception's message replaces the text box, and nothing is saved.
        textBoxMessage.Text = ex.Message;
        return;
      }
      // The messages are shown even when ok is false, so the user can see why nothing is saved.
      textBoxMessage.Lines = errMsgs.ToArray();
      if (!ok || saveFileDialogNsf.ShowDialog() != DialogResult.OK)
      {
        return;
      }
      _nsfFile.SaveFile(saveFileDialogNsf.FileName);
      MessageBox.Show("Encode done!");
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
      this.listBoxFiles = new System.Windows.Forms.ListBox();
      this.btnEncode = new System.Windows.Forms.Button();
      this.textBoxMessage = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.saveFileDialogNsf = new System.Windows.Forms.SaveFileDialog();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(12, 17);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(150, 12);
      this.label1.TabIndex = 0;
      this.label1.Text = "Drop track files (.txt) here";
      // 
      // btnEncode
      // 
      this.btnEncode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.btnEncode.Location = new System.Drawing.Point(397, 12);
      this.btnEncode.Name = "btnEncode";
      this.btnEncode.Size = new System.Drawing.Size(75, 23);
      this.btnEncode.TabIndex = 1;
      this.btnEncode.Text = "Encode";
      this.btnEncode.UseVisualStyleBackColor = true;
      this.btnEncode.Click += new System.EventHandler(this.btnEncode_Click);
      // 
      // listBoxFiles
      // 
      this.listBoxFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.listBoxFiles.FormattingEnabled = true;
      this.listBoxFiles.HorizontalScrollbar = true;
      this.listBoxFiles.ItemHeight = 12;
      this.listBoxFiles.Location = new System.Drawing.Point(12, 41);
      this.listBoxFiles.Name = "listBoxFiles";
      this.listBoxFiles.Size = new System.Drawing.Size(460, 196);
      this.listBoxFiles.TabIndex = 2;
      // 
      // textBoxMessage
      // 
      this.textBoxMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.textBoxMessage.Location = new System.Drawing.Point(12, 243);
      this.textBoxMessage.Multiline = true;
      this.textBoxMessage.Name = "textBoxMessage";
      this.textBoxMessage.ReadOnly = true;
      this.textBoxMessage.ScrollBars = System.Windows.Forms.ScrollBars.Both;
      this.textBoxMessage.Size = new System.Drawing.Size(460, 106);
      this.textBoxMessage.TabIndex = 3;
      // 
      // saveFileDialogNsf
      // 
      this.saveFileDialogNsf.DefaultExt = "nsf";
      this.saveFileDialogNsf.Filter = "NSF file (*.nsf)|*.nsf";
      // 
      // Form2
      // 
      this.AllowDrop = true;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(484, 361);
      this.Controls.Add(this.textBoxMessage);
      this.Controls.Add(this.listBoxFiles);
      this.Controls.Add(this.btnEncode);
      this.Controls.Add(this.label1);
      this.Name = "Form2";
      this.Text = "Encode files";
      this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Form2_DragDrop);
      this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form2_DragEnter);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}

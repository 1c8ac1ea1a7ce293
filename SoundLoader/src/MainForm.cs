/*
 * Main window of a tool that takes a 16-bit, 8 kHz, mono PCM WAV file, scales it to a chosen RMS
 * level, encodes it to 8-bit A-law, and saves, previews or hands the result to a write dialog.
 * Data moves through three shared lists in a fixed order: opening a file fills pcmArr, "normalize
 * and compress" fills pcmNormalArr and then aLawArr, and the save, preview and write actions read
 * those lists. Toolbar buttons dispatch to the menu handlers by position. Long steps are wrapped
 * in ShowWaitWindow/CloseWaitWindow pairs, which disable and re-enable the form, so every exit
 * path has to close the wait window.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SoundLoader
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
    /// <summary>
    /// Flag values for the fdwSound argument of PlaySound; only SND_FILENAME, SND_ASYNC, SND_LOOP
    /// and SND_PURGE are passed anywhere in this form.
    /// </summary>
    private const int SND_FILENAME = 0x00020000; 
    private const int SND_SYNC     = 0x0000;     
    private const int SND_ASYNC    = 0x0001;     
    private const int SND_NODEFAULT= 0x0002;     
    private const int SND_MEMORY   = 0x0004;     
    private const int SND_LOOP     = 0x0008;     
    private const int SND_NOSTOP   = 0x0010;     
    private const int SND_NOWAIT   = 0x00002000; 
    private const int SND_ALIAS    = 0x00010000; 
    private const int SND_ALIAS_ID = 0x00110000; 
    private const int SND_RESOURCE = 0x00040004; 
    private const int SND_PURGE    = 0x0040;  
    private const int SND_APPLICATION = 0x0080; 

    /// <summary>
    /// PlaySound from winmm.dll; the returned bool is ignored at both call sites, so a file that
    /// cannot be played gives no message here.
    /// </summary>
    [DllImport("Winmm.dll")] 
    private static extern bool PlaySound(
                string strSound, // FileName or Resource name  
                System.IntPtr hModule, // Instance handle     
                int fdwSound ); // Flags & Device-Identifier 

    /// <summary>
    /// Chunk identifiers as the four ASCII characters in each comment read as one little-endian
    /// uint, which is how BinaryReader.ReadUInt32 and BinaryWriter.Write treat them, so they can be
    /// compared and written directly.
    /// </summary>
    private const uint RIFF  = 1179011410;// "RIFF"
    private const uint WAVE  = 1163280727;// "WAVE"
    private const uint FMT   = 544501094; // "fmt "
    private const uint DATA  = 1635017060;// "data"
    private const uint FACT  = 1952670054;// "fact"

    /// <summary>
    /// WAVE format tags; the loader accepts only TYPE_SIMPLY_PCM, and SaveALawFile writes
    /// TYPE_A_LAW.
    /// </summary>
    private const ushort TYPE_SIMPLY_PCM = 0x0001;
    private const ushort TYPE_MU_LAW     = 0x0007;
    private const ushort TYPE_A_LAW      = 0x0006;
    private const ushort TYPE_ADPCM      = 0x0002;

    /// <summary>
    /// Raw samples of the loaded file, boxed as short, in file order; cleared and refilled on each
    /// successful open.
    /// </summary>
    private ArrayList pcmArr;
    /// <summary>
    /// Samples of pcmArr scaled by NormalizeArr, one-to-one with pcmArr; the source for both A-law
    /// encoding and the normalized PCM save.
    /// </summary>
    private ArrayList pcmNormalArr;
    /// <summary>
    /// One A-law byte per normalized sample, built by menuItem5_Click; an empty list means there is
    /// nothing to save, preview or pass to the write dialog.
    /// </summary>
    private ArrayList aLawArr;
    private ArrayList tmpALawArr;

    /// <summary>
    /// Created on first use and then reused, with its inputs reassigned before each modal show.
    /// </summary>
    private WrDialogForm wrDialogForm=null; 

    /// <summary>
    /// Reference table with 256 entries, one per possible byte, so any AnyLin_A result can index
    /// it; ALawTesting compares each sample against the entry for its encoded byte.
    /// </summary>
    private short[] testArr = {
                              -0x2b0,-0x290,-0x2f0,-0x2d0,
                              -0x230,-0x210,-0x270,-0x250,
                              -0x3b0,-0x390,-0x3f0,-0x3d0,
                              -0x330,-0x310,-0x370,-0x350,
                              -0x158,-0x148,-0x178,-0x168,
                              -0x118,-0x108,-0x138,-0x128,
                              -0x1d8,-0x1c8,-0x1f8,-0x1e8,
                              -0x198,-0x188,-0x1b8,-0x1a8,
                              -0xac0,-0xa40,-0xbc0,-0xb40,
                              -0x8c0,-0x840,-0x9c0,-0x940,
                              -0xec0,-0xe40,-0xfc0,-0xf40,
                              -0xcc0,-0xc40,-0xdc0,-0xd40,
                              -0x560,-0x520,-0x5e0,-0x5a0,
                              -0x460,-0x420,-0x4e0,-0x4a0,
                              -0x760,-0x720,-0x7e0,-0x7a0,
                              -0x660,-0x620,-0x6e0,-0x6a0,
                              -0x2b,-0x29,-0x2f,-0x2d,
                              -0x23,-0x21,-0x27,-0x25,
                              -0x3b,-0x39,-0x3f,-0x3c,
                              -0x33,-0x31,-0x37,-0x35,
                              -0x0b,-0x09,-0x0f,-0x0d,
                              -0x03,-0x01,-0x07,-0x05,
                              -0x1b,-0x19,-0x1f,-0x1d,
                              -0x13,-0x11,-0x17,-0x15,
                              -0xac,-0xa4,-0xbc,-0xb4,
                              -0x8c,-0x84,-0x9c,-0x94,
                              -0xec,-0xe4,-0xfc,-0xf4,
                              -0xcc,-0xc4,-0xdc,-0xd4,
                              -0x56,-0x52,-0x5e,-0x5a,
                              -0x46,-0x42,-0x4e,-0x4a,
                              -0x76,-0x72,-0x7e,-0x7a,
                              -0x66,-0x62,-0x6e,-0x6a,
                               0x2b0, 0x290, 0x2f0, 0x2d0,
                               0x230, 0x210, 0x270, 0x250,
                               0x3b0, 0x390, 0x3f0, 0x3d0,
                               0x330, 0x310, 0x370, 0x350,
                               0x158, 0x148, 0x178, 0x168,
                               0x118, 0x108, 0x138, 0x128,
                               0x1d8, 0x1c8, 0x1f8, 0x1e8,
                               0x198, 0x188, 0x1b8, 0x1a8,
                               0xac0, 0xa40, 0xbc0, 0xb40,
                               0x8c0, 0x840, 0x9c0, 0x940,
                               0xec0, 0xe40, 0xfc0, 0xf40,
                               0xcc0, 0xc40, 0xdc0, 0xd40,
                               0x560, 0x520, 0x5e0, 0x5a0,
                               0x460, 0x420, 0x4e0, 0x4a0,
                               0x760, 0x720, 0x7e0, 0x7a0,
                               0x660, 0x620, 0x6e0, 0x6a0,
                               0x2b, 0x29, 0x2f, 0x2d,
                               0x23, 0x21, 0x27, 0x25,
                               0x3b, 0x39, 0x3f, 0x3d,
                               0x33, 0x31, 0x37, 0x35,
                               0x0b, 0x09, 0x0f, 0x0d,
                               0x03, 0x01, 0x07, 0x05,
                               0x1b, 0x19, 0x1f, 0x1d,
                               0x13, 0x11, 0x17, 0x15,
                               0xac, 0xa4, 0xbc, 0xb4,
                               0x8c, 0x84, 0x9c, 0x94,
                               0xec, 0xe4, 0xfc, 0xf4,
                               0xcc, 0xc4, 0xdc, 0xd4,
                               0x56, 0x52, 0x5e, 0x5a,
                               0x46, 0x42, 0x4e, 0x4a,
                               0x76, 0x72, 0x7e, 0x7a,
                               0x66, 0x62, 0x6e, 0x6a
        };

		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.MenuItem saveNormCompressMenuItem;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ToolBarButton stopToolBarButton;
		private System.Windows.Forms.MenuItem menuItem13;
		private System.Windows.Forms.ToolBarButton WriteATSDialog_toolBarButton;
		private System.Windows.Forms.ToolTip toolTip1;

		/// <summary>
		/// Settings object shared with the options, write and recovery classes; this form reads
		/// startDir, normalizeLevel and nComm from it.
		/// </summary>
		TOptions options;
		/// <summary>
		/// In-memory mirror of the WAV header fields, filled field by field as the loader reads
		/// them and as the savers write them, rather than read or written as a block.
		/// </summary>
		public class TTitleWav
		{
			public struct TRIFFTitle
			{
				public uint riffID;
				public uint lenWithoutRiffTitle;
			}
			public uint formType;
			public uint fmt;
			public uint lenWaveFormat;
			public struct TWaveFormatEx
			{
				public ushort	 wFormatTag ;		  
				public ushort    nChannels; 
				public uint   nSamplesPerSec; 
				public uint   nAvgBytesPerSec; 
				public ushort    nBlockAlign; 
				public ushort    wBitsPerSample; 
				public ushort    cbSize; 
			}
			public struct TFact
			{
				public uint factID;
				public uint factLen;
				public uint nSamplesPerSec;
			}
			public struct TData
			{
				public uint dataID;
				public uint dataLen;
			}

			public TRIFFTitle riffTitle;
			public TWaveFormatEx waveFormatEx;
      public TFact fact;
      public TData data;

			/// <summary>
			/// Resets the four chunk structs to their default values; it is an ordinary method, not
			/// a constructor, so it runs only if called.
			/// </summary>
			public void TTitle()
			{
				 riffTitle = new TRIFFTitle();
				 waveFormatEx = new TWaveFormatEx();
				 fact = new TFact();
				 data = new TData();
			}
		}
		/// <summary>
		/// Header of the most recently opened file; it is replaced on every open, and the save
		/// methods use their own local TTitleWav instead.
		/// </summary>
		MainForm.TTitleWav titleWav;

		private HiLevelIO.CHiLevelIO hiLevelIO;
		private System.Windows.Forms.ListBox infoListBox;
		private System.Windows.Forms.MenuItem saveNormMenuItem;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.ToolBarButton compressFileToolBarButton;
		private System.Windows.Forms.ToolBarButton Separator3_toolBarButton;
		private System.Windows.Forms.ToolBarButton playToolBarButton;
		private System.Windows.Forms.MenuItem menuItem11;
		private System.Windows.Forms.MenuItem menuItem12;


		/// <summary>
		/// Path of the last opened source file, used in log lines and passed to the write dialog.
		/// </summary>
		private string wavPCMFileName;
		private string wavNormPCMFileName;
		/// <summary>
		/// Target path that SaveALawFile writes to; each caller sets it first, either to the
		/// preview file or to the path the user chose.
		/// </summary>
		private string aLawFName;

		/// <summary>
		/// The current wait window, or a disposed or null one when none is shown.
		/// </summary>
		private TWaitWindow waitWindow;

		public System.Windows.Forms.StatusBar mainStatusBar;
		private System.Windows.Forms.StatusBarPanel atsStatusBarPanel;
		private System.Windows.Forms.StatusBarPanel plantNumStatusBarPanel;
		private System.Windows.Forms.StatusBarPanel prgVerStatusBarPanel;
		private System.Windows.Forms.StatusBarPanel nCommstatusBarPanel;
		private System.Windows.Forms.StatusBarPanel bufferStatusBarPanel;
		private System.Windows.Forms.ToolBar toolBar1;
		private System.Windows.Forms.ToolBarButton OpenFile_toolBarButton;
		private System.Windows.Forms.ToolBarButton Separator1_toolBarButton;
		private System.Windows.Forms.ToolBarButton Separator2_toolBarButton;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
			private System.Windows.Forms.MenuItem menuItem4;
			private System.Windows.Forms.MenuItem menuItem6;
			private System.Windows.Forms.MenuItem menuItem8;
			private System.Windows.Forms.MenuItem menuItem9;
			private System.Windows.Forms.MenuItem menuItem10;
		private System.Windows.Forms.MenuItem menuItem18;
			private System.Windows.Forms.MenuItem menuItem20;
		private System.Windows.Forms.MenuItem menuItem15;
			private System.Windows.Forms.MenuItem menuItem17;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ToolBarButton saveFileToolBarButton;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			options = new TOptions();
			pcmArr = new ArrayList();
			pcmNormalArr = new ArrayList();
			aLawArr = new ArrayList();
			tmpALawArr = new ArrayList();

			// Both dialogs start in the audio folder under startDir as it stands at construction,
			// which is before MainForm_Load calls LoadParam.
			this.openFileDialog1.InitialDirectory = options.startDir+"\\audio";
			this.saveFileDialog1.InitialDirectory = options.startDir+"\\audio";
			
		}

    private void SearchATS()
    {
    }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.mainStatusBar = new System.Windows.Forms.StatusBar();
			this.atsStatusBarPanel = new System.Windows.Forms.StatusBarPanel();
			this.plantNumStatusBarPanel = new System.Windows.Forms.StatusBarPanel();
			this.prgVerStatusBarPanel = new System.Windows.Forms.StatusBarPanel();
			this.nCommstatusBarPanel = new System.Windows.Forms.StatusBarPanel();
			this.bufferStatusBarPanel = new System.Windows.Forms.StatusBarPanel();
			this.toolBar1 = new System.Windows.Forms.ToolBar();
			this.OpenFile_toolBarButton = new System.Windows.Forms.ToolBarButton();
			this.saveFileToolBarButton = new System.Windows.Forms.ToolBarButton();
			this.Separator1_toolBarButton = new System.Windows.Forms.ToolBarButton();
			this.compressFileToolBarButton = new System.Windows.Forms.ToolBarButton();
			this.WriteATSDialog_toolBarButton = new System.Windows.Forms.ToolBarButton();
			this.Separator2_toolBarButton = new System.Windows.Forms.ToolBarButton();
			this.Separator3_toolBarButton = new System.Windows.Forms.ToolBarButton();
			this.playToolBarButton = new System.Windows.Forms.ToolBarButton();
			this.stopToolBarButton = new System.Windows.Forms.ToolBarButton();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.saveNormMenuItem = new System.Windows.Forms.MenuItem();
			this.saveNormCompressMenuItem = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.menuItem11 = new System.Windows.Forms.MenuItem();
			this.menuItem12 = new System.Windows.Forms.MenuItem();
			this.menuItem13 = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.menuItem10 = new System.Windows.Forms.MenuItem();
			this.menuItem18 = new System.Windows.Forms.MenuItem();
			this.menuItem20 = new System.Windows.Forms.MenuItem();
			this.menuItem15 = new System.Windows.Forms.MenuItem();
			this.menuItem17 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.infoListBox = new System.Windows.Forms.ListBox();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			((System.ComponentModel.ISupportInitialize)(this.atsStatusBarPanel)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.plantNumStatusBarPanel)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.prgVerStatusBarPanel)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nCommstatusBarPanel)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.bufferStatusBarPanel)).BeginInit();
			this.SuspendLayout();
			// 
			// mainStatusBar
			// 
			this.mainStatusBar.Location = new System.Drawing.Point(0, 187);
			this.mainStatusBar.Name = "mainStatusBar";
			this.mainStatusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																							  this.atsStatusBarPanel,
																							  this.plantNumStatusBarPanel,
																							  this.prgVerStatusBarPanel,
																							  this.nCommstatusBarPanel,
																							  this.bufferStatusBarPanel});
			this.mainStatusBar.ShowPanels = true;
			this.mainStatusBar.Size = new System.Drawing.Size(528, 22);
			this.mainStatusBar.TabIndex = 2;
			// 
			// atsStatusBarPanel
			// 
			this.atsStatusBarPanel.ToolTipText = "Тип АТС";
			this.atsStatusBarPanel.Width = 15;
			// 
			// plantNumStatusBarPanel
			// 
			this.plantNumStatusBarPanel.ToolTipText = "Заводской номер";
			this.plantNumStatusBarPanel.Width = 15;
			// 
			// prgVerStatusBarPanel
			// 
			this.prgVerStatusBarPanel.ToolTipText = "Версия станционного ПО";
			this.prgVerStatusBarPanel.Width = 15;
			// 
			// nCommstatusBarPanel
			// 
			this.nCommstatusBarPanel.ToolTipText = "Номер СОМ-порта.";
			this.nCommstatusBarPanel.Width = 15;
			// 
			// bufferStatusBarPanel
			// 
			this.bufferStatusBarPanel.ToolTipText = "Состояние буфера тарификации";
			this.bufferStatusBarPanel.Width = 15;
			// 
			// toolBar1
			// 
			this.toolBar1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.toolBar1.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						this.OpenFile_toolBarButton,
																						this.saveFileToolBarButton,
																						this.Separator1_toolBarButton,
																						this.compressFileToolBarButton,
																						this.WriteATSDialog_toolBarButton,
																						this.Separator2_toolBarButton,
																						this.Separator3_toolBarButton,
																						this.playToolBarButton,
																						this.stopToolBarButton});
			this.toolBar1.DropDownArrows = true;
			this.toolBar1.ImageList = this.imageList1;
			this.toolBar1.Location = new System.Drawing.Point(0, 0);
			this.toolBar1.Name = "toolBar1";
			this.toolBar1.ShowToolTips = true;
			this.toolBar1.Size = new System.Drawing.Size(528, 30);
			this.toolBar1.TabIndex = 3;
			this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
			// 
			// OpenFile_toolBarButton
			// 
			this.OpenFile_toolBarButton.ImageIndex = 0;
			// 
			// saveFileToolBarButton
			// 
			this.saveFileToolBarButton.ImageIndex = 1;
			this.saveFileToolBarButton.ToolTipText = "Сохранить нормализованный и сжатый файл";
			// 
			// Separator1_toolBarButton
			// 
			this.Separator1_toolBarButton.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// compressFileToolBarButton
			// 
			this.compressFileToolBarButton.ImageIndex = 2;
			this.compressFileToolBarButton.ToolTipText = "Сжать звуковой фрагмент.";
			// 
			// WriteATSDialog_toolBarButton
			// 
			this.WriteATSDialog_toolBarButton.ImageIndex = 4;
			this.WriteATSDialog_toolBarButton.ToolTipText = "Диалог записи звуковых фрагментов";
			// 
			// Separator2_toolBarButton
			// 
			this.Separator2_toolBarButton.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// Separator3_toolBarButton
			// 
			this.Separator3_toolBarButton.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// playToolBarButton
			// 
			this.playToolBarButton.ImageIndex = 3;
			this.playToolBarButton.ToolTipText = "Прослушать сжатый фрагмент";
			// 
			// stopToolBarButton
			// 
			this.stopToolBarButton.ImageIndex = 6;
			this.stopToolBarButton.ToolTipText = "Остановить проигрывание фрагмента";
			// 
			// imageList1
			// 
			this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1,
																					  this.menuItem18,
																					  this.menuItem15,
																					  this.menuItem2,
																					  this.menuItem3});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem4,
																					  this.saveNormMenuItem,
																					  this.saveNormCompressMenuItem,
																					  this.menuItem6,
																					  this.menuItem5,
																					  this.menuItem8,
																					  this.menuItem11,
																					  this.menuItem12,
																					  this.menuItem13,
																					  this.menuItem9,
																					  this.menuItem10});
			this.menuItem1.Text = "Файлы и АТС";
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 0;
			this.menuItem4.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
			this.menuItem4.Text = "Открыть файл";
			this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
			// 
			// saveNormMenuItem
			// 
			this.saveNormMenuItem.Index = 1;
			this.saveNormMenuItem.Text = "Сохранить нормализованный  файл";
			this.saveNormMenuItem.Click += new System.EventHandler(this.saveNormMenuItem_Click);
			// 
			// saveNormCompressMenuItem
			// 
			this.saveNormCompressMenuItem.Index = 2;
			this.saveNormCompressMenuItem.Text = "Сохранить нормализованный и сжатый файл";
			this.saveNormCompressMenuItem.Click += new System.EventHandler(this.saveNormCompressMenuItem_Click);
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 3;
			this.menuItem6.Text = "-";
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 4;
			this.menuItem5.Text = "Нормализовать и сжать файл";
			this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
			// 
			// menuItem8
			// 
			this.menuItem8.Index = 5;
			this.menuItem8.Shortcut = System.Windows.Forms.Shortcut.CtrlW;
			this.menuItem8.Text = "Диалог записи в АТС";
			this.menuItem8.Click += new System.EventHandler(this.menuItem8_Click);
			// 
			// menuItem11
			// 
			this.menuItem11.Index = 6;
			this.menuItem11.Text = "-";
			// 
			// menuItem12
			// 
			this.menuItem12.Index = 7;
			this.menuItem12.Text = "Прослушать сжатый фрагмент";
			this.menuItem12.Click += new System.EventHandler(this.menuItem12_Click);
			// 
			// menuItem13
			// 
			this.menuItem13.Index = 8;
			this.menuItem13.Text = "Остановить проигрывание фрагмента";
			this.menuItem13.Click += new System.EventHandler(this.menuItem13_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Index = 9;
			this.menuItem9.Text = "-";
			// 
			// menuItem10
			// 
			this.menuItem10.Index = 10;
			this.menuItem10.Shortcut = System.Windows.Forms.Shortcut.AltF4;
			this.menuItem10.Text = "Выход";
			this.menuItem10.Click += new System.EventHandler(this.menuItem10_Click);
			// 
			// menuItem18
			// 
			this.menuItem18.Index = 1;
			this.menuItem18.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuItem20});
			this.menuItem18.Text = "Разное";
			// 
			// menuItem20
			// 
			this.menuItem20.Index = 0;
			this.menuItem20.Text = "Установки программы";
			this.menuItem20.Click += new System.EventHandler(this.menuItem20_Click);
			// 
			// menuItem15
			// 
			this.menuItem15.Index = 2;
			this.menuItem15.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuItem17});
			this.menuItem15.Text = "Помощь";
			// 
			// menuItem17
			// 
			this.menuItem17.Index = 0;
			this.menuItem17.Text = "О программе ...";
			this.menuItem17.Click += new System.EventHandler(this.menuItem17_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 3;
			this.menuItem2.Text = "";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 4;
			this.menuItem3.Text = "";
			// 
			// infoListBox
			// 
			this.infoListBox.BackColor = System.Drawing.SystemColors.Info;
			this.infoListBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.infoListBox.HorizontalScrollbar = true;
			this.infoListBox.Location = new System.Drawing.Point(0, 30);
			this.infoListBox.Name = "infoListBox";
			this.infoListBox.Size = new System.Drawing.Size(528, 147);
			this.infoListBox.TabIndex = 4;
			this.infoListBox.EnabledChanged += new System.EventHandler(this.infoListBox_EnabledChanged);
			this.infoListBox.SelectedIndexChanged += new System.EventHandler(this.infoListBox_SelectedIndexChanged);
			// 
			// saveFileDialog1
			// 
			this.saveFileDialog1.DefaultExt = "wav";
			this.saveFileDialog1.Filter = "WAVE files (*.wav)|*.wav";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(528, 209);
			this.Controls.Add(this.infoListBox);
			this.Controls.Add(this.toolBar1);
			this.Controls.Add(this.mainStatusBar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "SoundLoader";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.atsStatusBarPanel)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.plantNumStatusBarPanel)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.prgVerStatusBarPanel)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nCommstatusBarPanel)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.bufferStatusBarPanel)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}

    /// <summary>
    /// Scales every sample by normalizeLevel divided by the RMS of pcmArr, so the output RMS lands
    /// near that level. The mean square is computed with integer division before the square root.
    /// Example with samples 300 and -400 and a level of 1000: the squares sum to 250000, the mean
    /// is 125000, the RMS is about 353.55 and the coefficient is about 2.828. That gives 848.5,
    /// rounded up to 849, and -1131.4, rounded up to -1131. Convert.ToInt16 throws
    /// OverflowException when a scaled value leaves the short range.
    /// </summary>
    private void NormalizeArr()
    {
      long summSquare=0;
      double squareAver, coeff;

      // A long holds the sum, because one squared short can reach about 1.07e9 and many of them
      // together exceed int.
      for(int i=0; i<pcmArr.Count; i++)
        summSquare +=((short)pcmArr[i])*((short)pcmArr[i]);

      squareAver = Math.Sqrt(summSquare/pcmArr.Count);
      coeff = Convert.ToDouble(options.normalizeLevel) / squareAver;

      pcmNormalArr.Clear();
      for(int i=0; i<pcmArr.Count; i++)
      {
        // Math.Ceiling rounds toward positive infinity for both signs, so negative samples move
        // toward zero and positive ones away from it.
        short sh = Convert.ToInt16(Math.Ceiling((short)pcmArr[i]*coeff));
        pcmNormalArr.Add(sh);
      }
    }

    /// <summary>
    /// Encodes one 16-bit sample as a segmented, companded byte. The bits below 0x80 hold a segment
    /// number in the upper three bits and four mantissa bits, or for the lowest segment the
    /// magnitude shifted right by one. Bit 0x80 is set for non-negative input, and the whole byte
    /// is then XORed with 85 (0x55). Example: 100 (0x64) falls in the 0x40..0x7F segment,
    /// 100&gt;&gt;2 = 25, and 25&amp;0xF = 9, giving 0x29. Because 100 is positive this becomes
    /// 0xA9, and 0xA9^0x55 = 0xFC. For -100 the steps give 0x29^0x55 = 0x7C.
    /// </summary>
    private byte AnyLin_A(short inl)
    {
      byte val=0;
      bool sign=false;

      // The magnitude of -32768 is clamped to short.MaxValue, since its negation does not fit in a
      // short.
      if(inl < 0) {sign = true; inl = (short) Math.Min(0-inl, short.MaxValue);}

      // Each segment doubles the range of the one before and shifts one bit further. Magnitudes
      // above 0xFFF all saturate to 0x7F, so samples with the same sign above 4095 encode
      // identically.
      if(inl <= 0x0003F) val = (byte) (inl>>1);
      else if(inl <= 0x0007F) val = (byte) (0x0020 | ((inl >> 2) & 0x000F));
      else if(inl <= 0x000FF) val = (byte) (0x0030 | ((inl >> 3) & 0x000F));
      else if(inl <= 0x001Ff) val = (byte) (0x0040 | ((inl >> 4) & 0x000F));
      else if(inl <= 0x003FF) val = (byte) (0x0050 | ((inl >> 5) & 0x000F));
      else if(inl <= 0x007FF) val = (byte) (0x0060 | ((inl >> 6) & 0x000F));
      else if(inl <= 0x00FFF) val = (byte) (0x0070 | ((inl >> 7) & 0x000F));
      else val = (byte) 0x007F;
      // The sign bit is set for non-negative input and left clear for negative input.
      if(!sign)
        val = (byte) (val | 0x0080);
      // The XOR with 85 is applied last, after the sign bit, so it flips alternate bits of both
      // sign and magnitude.
      return((byte)(val ^ 85));
    }

    /// <summary>
    /// Opens a WAV file and loads its samples into pcmArr after checking a fixed header layout:
    /// RIFF, WAVE, a fmt chunk of 16 or 18 bytes, and then a data chunk immediately after it. Any
    /// header mismatch throws with a message naming the failing field, and the catch shows that
    /// message. Every derived list is cleared up front, so a failed open leaves nothing from the
    /// previous file to save or play.
    /// </summary>
    private void menuItem4_Click(object sender, System.EventArgs e)
    {
      if(openFileDialog1.ShowDialog() == DialogResult.OK)
      {
        wavPCMFileName = openFileDialog1.FileName;
        FileStream fs = null;
        try
        {

          ShowWaitWindow("Загружаем файл...");

          pcmArr.Clear();

          fs = new FileStream(wavPCMFileName, FileMode.Open, FileAccess.Read);
          BinaryReader br = new BinaryReader(fs);

					// read riff title
					pcmArr.Clear();
					pcmNormalArr.Clear();
          aLawArr.Clear();
          tmpALawArr.Clear();
          titleWav = new TTitleWav(); 
          // Pre-check for a non-empty file whose length minus the 44-byte minimal header is even.
          // The non-short-circuit & evaluates both sides.
          if(fs.Length > 0 & ((fs.Length-44)%2 == 0))
					{
						fs.Seek(0, SeekOrigin.Begin);
                        titleWav.riffTitle.riffID = br.ReadUInt32();
                        if(titleWav.riffTitle.riffID != RIFF)
               throw (new Exception("Неправильный формат заголовка WAV-файла(RIFF)."));

                        titleWav.riffTitle.lenWithoutRiffTitle = br.ReadUInt32();
                        // The RIFF size must equal the file length minus the 8-byte RIFF header
                        // (the size of the two-uint struct), so trailing bytes or truncation are
                        // rejected.
                        if((fs.Length-titleWav.riffTitle.lenWithoutRiffTitle) != Marshal.SizeOf(titleWav.riffTitle))
               throw (new Exception("Неправильный формат заголовка WAV-файла(lenWithoutRiffTitle)."));
						
                        titleWav.formType = br.ReadUInt32();
                        if(titleWav.formType != WAVE)
               throw (new Exception("Неправильный формат заголовка WAV-файла(formType)."));

                        titleWav.fmt = br.ReadUInt32();
                        if(titleWav.fmt != FMT)
							throw (new Exception("Неправильный формат заголовка WAV-файла(FMT)."));

                        titleWav.lenWaveFormat = br.ReadUInt32();

                        titleWav.waveFormatEx.wFormatTag = br.ReadUInt16();
                        if(titleWav.waveFormatEx.wFormatTag != TYPE_SIMPLY_PCM)
							throw (new Exception("Неправильный формат заголовка WAV-файла(type)."));

                        titleWav.waveFormatEx.nChannels = br.ReadUInt16();
                        if(titleWav.waveFormatEx.nChannels != 1) 
							throw (new Exception("Неправильный формат заголовка WAV-файла(channels)."));

                        titleWav.waveFormatEx.nSamplesPerSec = br.ReadUInt32();
                        if(titleWav.waveFormatEx.nSamplesPerSec != 8000)
							throw (new Exception("Неправильный формат заголовка WAV-файла(freg)."));

                        titleWav.waveFormatEx.nAvgBytesPerSec = br.ReadUInt32();
                        titleWav.waveFormatEx.nBlockAlign = br.ReadUInt16();
                        titleWav.waveFormatEx.wBitsPerSample = br.ReadUInt16();
                        if(titleWav.waveFormatEx.wBitsPerSample != 16)
							throw (new Exception("Неправильный формат заголовка WAV-файла(bits)."));
                        // An 18-byte fmt chunk carries cbSize, and that many extra bytes are
                        // skipped to reach the next chunk.
                        if(titleWav.lenWaveFormat == 18)
						{
								titleWav.waveFormatEx.cbSize = br.ReadUInt16();
								fs.Seek(titleWav.waveFormatEx.cbSize, SeekOrigin.Current);
						}
                        // The data chunk must come right after fmt; a file with any other chunk in
                        // between fails here.
                        titleWav.data.dataID = br.ReadUInt32();
                        if(titleWav.data.dataID != DATA)
							throw (new Exception("Неправильный формат заголовка WAV-файла(data ID)."));

                        titleWav.data.dataLen = br.ReadUInt32();
                        // The non-short-circuit | checks both conditions: the data length must be
                        // even for 16-bit samples, and at least 44 header bytes must remain
                        // outside it.
                        if(!(titleWav.data.dataLen%2==0) | (fs.Length-titleWav.data.dataLen) < 44)
							throw (new Exception("Неправильный формат заголовка WAV-файла(data len)."));

                        // Duration in whole seconds at 2 bytes per sample and 8000 samples per
                        // second, truncated. Example: 1,024,000 data bytes give 512,000 samples,
                        // which is 64 s and is rejected; 1,023,998 bytes give 63 s and are
                        // accepted.
                        uint duration = (titleWav.data.dataLen/2)/8000;
                        if(duration >= 64)
                        {
                          MessageBox.Show("Длительность фрагмента более 64-х секунд, файл не будет загружен.", "Ошибка",
                                                                     MessageBoxButtons.OK);
                          // The wait window has to be dismissed here; fs is closed by the finally
                          // below.
                          CloseWaitWindow();
                          return;
                        }

                        // Reads one little-endian short per 2 bytes from the start of the data,
                        // for exactly dataLen bytes. The check above guarantees that dataLen is
                        // even.
                        long dataStart = fs.Position;
                        for(long fsPos=dataStart; fsPos < dataStart+titleWav.data.dataLen; fsPos+=2)
						{
								fs.Seek(fsPos, SeekOrigin.Begin);
								pcmArr.Add(br.ReadInt16());
						}

						br.Close();
						fs.Close();

						infoListBox.Items.Add(new string('-', 200));
						infoListBox.Items.Add("Загружен файл "+wavPCMFileName);
            infoListBox.Items.Add("  RIFF, PCM, 16 bit, 8 kHz, MONO");
						infoListBox.Items.Add("  Длительность - "+duration.ToString()+ " секунд.");
						infoListBox.Items.Add(new string('-', 200));

            CloseWaitWindow();

					}
					else
					{
						CloseWaitWindow();
						MessageBox.Show("Неподдерживаемый формат входного файла.");
					}


				}
        catch(Exception ex)
        {
          CloseWaitWindow();
          MessageBox.Show(ex.Message);
        }
        finally
        {
          if(fs != null)
            fs.Close();
        }

        GC.Collect();
      }

    }

    /// <summary>
    /// Maps the clicked button's position in toolBar1.Buttons to a handler. Positions 2, 5 and 6
    /// are separators and do nothing. Reordering the buttons in InitializeComponent changes which
    /// action each button triggers.
    /// </summary>
    private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
    {
      int indx = this.toolBar1.Buttons.IndexOf(e.Button);
      switch( indx )
      {
        //открыть файл
        case 0: this.menuItem4_Click(sender, e); break;

        //сохранить файл
        case 1: this.saveNormCompressMenuItem_Click(sender, e); break;

        // сжать файл
        case 3: this.menuItem5_Click(sender, e); break;

        // диалог записи в АТС
        case 4: this.menuItem8_Click(sender, e); break;

        // прослушать сжатый фрагмент
        case 7: this.menuItem12_Click(sender, e); break;

        // остановить проигрывание
        case 8: this.menuItem13_Click(sender, e); break;

      } 
    }

    /// <summary>
    /// Both branches pass the current A-law list, source file name and options before the modal
    /// show, so a reused dialog sees the current state rather than what it had when it was first
    /// opened.
    /// </summary>
    private void menuItem8_Click(object sender, System.EventArgs e)
    {
      if(wrDialogForm == null)
      {
        wrDialogForm = new WrDialogForm();
        wrDialogForm.aLawArr = aLawArr;
        wrDialogForm.fileName = wavPCMFileName;
        wrDialogForm.options = options;
        wrDialogForm.ShowDialog();
      }
      else
      {
        wrDialogForm.fileName = wavPCMFileName;
        wrDialogForm.aLawArr = aLawArr;
        wrDialogForm.options = options;
        wrDialogForm.ShowDialog();
      }
    }

    /// <summary>
    /// Encodes each sample with AnyLin_A, looks the byte up in testArr, and compares the entry with
    /// the input. It stops at the first mismatch with a message, or reports no errors after
    /// checking every sample.
    /// </summary>
    private void ALawTesting(ArrayList pcmNormArr_)
    {
      for(int i=0; i<pcmNormArr_.Count; i++)
      {
        short inSh = (short)pcmNormArr_[i];
        byte val = AnyLin_A(inSh);
        short outSh = testArr[val];
        // A difference above 100 counts as an error, except for inputs above 4000, where up to 900
        // is allowed because AnyLin_A saturates large magnitudes.
        if(Math.Abs(inSh - outSh) > 100)
        {
          if(inSh > 4000)
          {
            if(Math.Abs(inSh - outSh) > 900)
            {
              MessageBox.Show("Есть ошибки кодирования по А-закону.", "");
              return;
            }
          }
          else
          {
            MessageBox.Show("Есть ошибки кодирования по А-закону.", "");
            return;
          }
        }
      }
      MessageBox.Show("Нет ошибок кодирования по А-закону.", "");
    }

    /// <summary>
    /// Writes the list as text, one decimal value per line, for byte or short lists. Any other type
    /// only shows a message, and the file is still created empty, since the writer is opened before
    /// the type check.
    /// </summary>
    private void SaveToFile(string fileName_, ArrayList arr_, Type type_)
    {
      StreamWriter sw = new StreamWriter(fileName_, false);
      if(type_ == typeof(byte))
      {
        try
        {
          for(int i=0; i<arr_.Count; i++)
            sw.WriteLine(((byte)arr_[i]).ToString());
        }
        catch(Exception excp)
        {
          MessageBox.Show("При записи файла" + 
                           fileName_ + " на диск произошла ошибка: "+
                           excp.Message,
                           "", 
                           MessageBoxButtons.OK, 
                           MessageBoxIcon.Error);         
        }
      }
      else if(type_ == typeof(short))
      {
        try
        {
          for(int i=0; i<arr_.Count; i++)
            sw.WriteLine(((short)arr_[i]).ToString());
        }
        catch(Exception excp)
        {
          MessageBox.Show("При записи файла" + 
                           fileName_ + " на диск произошла ошибка: "+
                           excp.Message,
                           "", 
                           MessageBoxButtons.OK, 
                           MessageBoxIcon.Error);         
        }
      }
      else
      {
        MessageBox.Show("Этот тип списка не обслуживается!", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      sw.Close();

    }

    private void menuItem5_Click(object sender, System.EventArgs e)
    {
      ShowWaitWindow("Нормализуем и сжимаем файл....");

      if(pcmArr.Count == 0)
      {
        MessageBox.Show("Нет исходного массива, загрузите файл.");
        CloseWaitWindow();
        return;
      }
      pcmNormalArr.Clear();
      aLawArr.Clear();
      // Normalization must run before encoding, because aLawArr is built from pcmNormalArr. A
      // silent file, or peaks that the level scales past the 16-bit range, cannot be normalized.
      try
      {
        NormalizeArr();
      }
      catch(OverflowException ex)
      {
        pcmNormalArr.Clear();
        CloseWaitWindow();
        MessageBox.Show("Файл не удалось нормализовать: " + ex.Message);
        return;
      }
      // Each normalized sample yields exactly one byte, so aLawArr ends up the same length as
      // pcmArr.
      for(int i=0; i<pcmNormalArr.Count; i++)
      {
        aLawArr.Add(AnyLin_A((short)pcmNormalArr[i]));
      }

      infoListBox.Items.Add(new string('-', 200));
      infoListBox.Items.Add("Файл "+wavPCMFileName+" нормализован и сжат");
      infoListBox.Items.Add("  RIFF, A-law, 8 bit, 8 kHz, MONO, коэфф. нормализации - " 
                                                    +Convert.ToString(options.normalizeLevel));
      infoListBox.Items.Add(new string('-', 200));
      CloseWaitWindow();
    }

    private void menuItem7_Click(object sender, System.EventArgs e)
    {
    }

    private void button1_Click(object sender, System.EventArgs e)
    {
    }

    /// <summary>
    /// Approximates a panel width as the font size in points per character plus half a size.
    /// Example: an 8.25 pt font and 5 characters give 8*5 + 4 = 44 pixels.
    /// </summary>
    private int GetPanelWidth(string s)
    {
      return (int)mainStatusBar.Font.SizeInPoints*s.Length + 
                          (int)(mainStatusBar.Font.SizeInPoints/2);
    }

    /// <summary>
    /// Shows options.nComm in its status panel and sizes the panel to the text with a leading
    /// space.
    /// </summary>
    private void RefreshATSInfo()
    {
      nCommstatusBarPanel.Text = options.nComm;
      nCommstatusBarPanel.Width = GetPanelWidth(" "+options.nComm);
    }

    /// <summary>
    /// Loads the saved settings, ensures an audio folder exists relative to the current working
    /// directory, and shows the port setting.
    /// </summary>
    private void MainForm_Load(object sender, System.EventArgs e)
    {
      this.Text = "SoundLoader ver. " + Application.ProductVersion.Substring(0, Application.ProductVersion.LastIndexOf("."));

      TRecoveryFormsParam rfp = new TRecoveryFormsParam(options, this);
      rfp.LoadParam();

      // Cоздадим папку audio
      try
      {
        // A failure to create the folder is reported but does not stop loading.
        if(!Directory.Exists("audio"))
          Directory.CreateDirectory("audio");
      }
      catch(Exception exc)
      {
        MessageBox.Show( exc.Message);
      }

      RefreshATSInfo();
    }

    /// <summary>
    /// Writes aLawArr to a temporary A-law WAV file and starts it playing; an empty list only shows
    /// a message.
    /// </summary>
    private void menuItem12_Click(object sender, System.EventArgs e)
    {
      if(aLawArr.Count != 0)
      {
        // The preview goes through a fixed file in the start folder, since PlaySound is given a
        // file name. It is deleted first so that SaveALawFile can create it.
        aLawFName = Path.Combine(options.startDir, "aLawFile.tmp");
        FileInfo fi = new FileInfo(aLawFName);
        if(fi.Exists)
          fi.Delete();
        SaveALawFile();
        // The sound plays asynchronously and in a loop, so this returns at once and playback
        // continues until menuItem13_Click purges it.
        PlaySound(aLawFName, System.IntPtr.Zero, SND_ASYNC | SND_LOOP | SND_FILENAME);
        infoListBox.Items.Add(new string('-', 200));
        infoListBox.Items.Add("Слушаем файл "+wavPCMFileName);
        infoListBox.Items.Add("  RIFF, A-law, 8 bit, 8 kHz, MONO, коэфф. нормализации - " +Convert.ToString(options.normalizeLevel));
      }
      else
        MessageBox.Show("Сжатый фрагмент отсутствует");
    }

    /// <summary>
    /// Shows a modeless wait window with the given text and disables this form. If an undisposed
    /// wait window already exists, it returns without changing the text, so nested calls keep the
    /// first message and a single CloseWaitWindow clears them all.
    /// </summary>
    private void  ShowWaitWindow(string s)
    {
      // A disposed window is treated the same as none, so a new one is created after
      // CloseWaitWindow.
      if(waitWindow != null)
        if(!waitWindow.IsDisposed)
          return;
      waitWindow = new TWaitWindow();
      waitWindow.Controls[0].Text = s;
      waitWindow.StartPosition = FormStartPosition.CenterParent;
      using (Graphics g = waitWindow.Controls[0].CreateGraphics())
      {
        waitWindow.Width = (int)(g.MeasureString(s, waitWindow.Font).Width)+40;
      }
      waitWindow.BringToFront();
      waitWindow.Show();
      waitWindow.Refresh();
      // The form stays disabled until CloseWaitWindow runs, so each caller has to reach it on
      // every path, including errors and early returns.
      this.Enabled = false;
      // The short pause after Refresh gives the new window time to paint before the caller's work
      // blocks the UI thread.
      Thread.Sleep(100);
    }

    /// <summary>
    /// Disposes the wait window and re-enables and raises this form; it does nothing if no live
    /// wait window exists, so extra calls are harmless.
    /// </summary>
    private void CloseWaitWindow()
    {
      if(waitWindow != null)
        if(!waitWindow.IsDisposed)
        {
          waitWindow.Dispose();
          this.Enabled = true;
          this.BringToFront();
        }
    }

    private void button2_Click(object sender, System.EventArgs e)
    {
    }

    private void menuItem16_Click(object sender, System.EventArgs e)
    {
    }

    private void menuItem17_Click(object sender, System.EventArgs e)
    {
      TAbout fa = new TAbout();
      fa.Show();
    }

    private void infoTextBox_TextChanged(object sender, System.EventArgs e)
    {
    }

    /// <summary>
    /// Writes pcmNormalArr as a 16-bit PCM WAV file with a 44-byte header that matches the layout
    /// the loader accepts.
    /// </summary>
    private void saveNormMenuItem_Click(object sender, System.EventArgs e)
    {
      if(pcmNormalArr.Count == 0)
      {
        MessageBox.Show("Отсутствует нормализованный массив. Нормализуйте исходный файл и повторите.");
        return;
      }
      saveFileDialog1.Title = "Сохранение нормализованного файла";
      if(saveFileDialog1.ShowDialog() == DialogResult.OK)
      {
        wavNormPCMFileName = saveFileDialog1.FileName;
        FileInfo fi = new FileInfo(wavNormPCMFileName);
        // Any existing file is removed, because the stream below uses FileMode.CreateNew, which
        // fails if the file exists.
        if(fi.Exists)
          fi.Delete();
        ShowWaitWindow("Ждите ...");
        FileStream fs = null;
        try
        {
          fs = new FileStream(wavNormPCMFileName, FileMode.CreateNew);
          BinaryWriter bw = new BinaryWriter (fs);
          fs.Seek(0, SeekOrigin.Begin);

          TTitleWav titleWav = new TTitleWav();

          titleWav.riffTitle.riffID = MainForm.RIFF;
          bw.Write(titleWav.riffTitle.riffID);
          // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus 2 per
          // sample. Example: 8000 samples give 16036, with 16000 data bytes and a 16044-byte file.
          titleWav.riffTitle.lenWithoutRiffTitle = (uint)(36+pcmNormalArr.Count*2);
          bw.Write(titleWav.riffTitle.lenWithoutRiffTitle);
          titleWav.formType = MainForm.WAVE;
          bw.Write(titleWav.formType);
          titleWav.fmt = MainForm.FMT;
          bw.Write(titleWav.fmt);
          titleWav.lenWaveFormat = 16;
          bw.Write(titleWav.lenWaveFormat);
          titleWav.waveFormatEx.wFormatTag = MainForm.TYPE_SIMPLY_PCM;
          titleWav.waveFormatEx.nChannels = 1;
          titleWav.waveFormatEx.nSamplesPerSec = 8000;
          titleWav.waveFormatEx.wBitsPerSample = 16;
          // One channel of 16 bits gives a block of 2 bytes, and 2 * 8000 = 16000 bytes per
          // second. cbSize is set but not written, because the fmt chunk length is 16.
          titleWav.waveFormatEx.nBlockAlign = (ushort)(titleWav.waveFormatEx.nChannels *
                                                         titleWav.waveFormatEx.wBitsPerSample / 8);
          titleWav.waveFormatEx.nAvgBytesPerSec = titleWav.waveFormatEx.nBlockAlign * 
                                                         titleWav.waveFormatEx.nSamplesPerSec;
          titleWav.waveFormatEx.cbSize = 0;

          bw.Write(titleWav.waveFormatEx.wFormatTag);
          bw.Write(titleWav.waveFormatEx.nChannels);
          bw.Write(titleWav.waveFormatEx.nSamplesPerSec);
          bw.Write(titleWav.waveFormatEx.nAvgBytesPerSec);
          bw.Write(titleWav.waveFormatEx.nBlockAlign);
          bw.Write(titleWav.waveFormatEx.wBitsPerSample);

          titleWav.data.dataID = MainForm.DATA;
          bw.Write(titleWav.data.dataID);
          titleWav.data.dataLen = (uint)pcmNormalArr.Count*2;
          bw.Write(titleWav.data.dataLen);
          
          foreach(short sh in pcmNormalArr)
            bw.Write(sh);

          bw.Close();
          fs.Close();
          CloseWaitWindow();
        }
        catch(Exception excp)
        {
          // The file is released; closing may fail again on what could not be written.
          if(fs != null)
            try { fs.Close(); } catch(Exception) {}
          CloseWaitWindow();
          MessageBox.Show(excp.Message);
        }
      }
    }


    /// <summary>
    /// Writes aLawArr to aLawFName as an A-law WAV file with an 18-byte fmt chunk, a fact chunk and
    /// a data chunk. Errors are shown in a message box rather than passed to the caller.
    /// </summary>
    private void SaveALawFile()
    {
      ShowWaitWindow("Ждите ...");
      FileStream fs = null;
      try
      {
        // CreateNew fails if the file exists, so each caller deletes any existing file first.
        fs = new FileStream(aLawFName, FileMode.CreateNew);
        BinaryWriter bw = new BinaryWriter (fs);
        fs.Seek(0, SeekOrigin.Begin);

        TTitleWav titleWav = new TTitleWav();

        titleWav.riffTitle.riffID = MainForm.RIFF;
        bw.Write(titleWav.riffTitle.riffID);
        // The header after the first 8 bytes is 4 (WAVE) + 8 + 18 (fmt) + 12 (fact) + 8 (data
        // header) = 50 bytes, plus one byte per sample. Example: 8000 bytes give 8050, and the
        // file is 8058 bytes.
        titleWav.riffTitle.lenWithoutRiffTitle = (uint)(50+aLawArr.Count);
        bw.Write(titleWav.riffTitle.lenWithoutRiffTitle);
        titleWav.formType = MainForm.WAVE;
        bw.Write(titleWav.formType);
        titleWav.fmt = MainForm.FMT;
        bw.Write(titleWav.fmt);
        titleWav.lenWaveFormat = 18;
        bw.Write(titleWav.lenWaveFormat);
        titleWav.waveFormatEx.wFormatTag = MainForm.TYPE_A_LAW;
        titleWav.waveFormatEx.nChannels = 1;
        titleWav.waveFormatEx.nSamplesPerSec = 8000;
        titleWav.waveFormatEx.wBitsPerSample = 8;
        titleWav.waveFormatEx.nBlockAlign = (ushort)(titleWav.waveFormatEx.nChannels *
                                                       titleWav.waveFormatEx.wBitsPerSample / 8);
        titleWav.waveFormatEx.nAvgBytesPerSec = titleWav.waveFormatEx.nBlockAlign * 
                                                       titleWav.waveFormatEx.nSamplesPerSec;
        titleWav.waveFormatEx.cbSize = 0;

        bw.Write(titleWav.waveFormatEx.wFormatTag);
        bw.Write(titleWav.waveFormatEx.nChannels);
        bw.Write(titleWav.waveFormatEx.nSamplesPerSec);
        bw.Write(titleWav.waveFormatEx.nAvgBytesPerSec);
        bw.Write(titleWav.waveFormatEx.nBlockAlign);
        bw.Write(titleWav.waveFormatEx.wBitsPerSample);
        bw.Write(titleWav.waveFormatEx.cbSize);

        // The fact chunk stores the sample count in its third field, which equals the data length
        // because each sample is one byte.
        titleWav.fact.factID = MainForm.FACT; 
        bw.Write(titleWav.fact.factID);
        titleWav.fact.factLen = 4;
        bw.Write(titleWav.fact.factLen);
        titleWav.fact.nSamplesPerSec = (uint)aLawArr.Count;
        bw.Write(titleWav.fact.nSamplesPerSec);

        titleWav.data.dataID = MainForm.DATA;
        bw.Write(titleWav.data.dataID);
        titleWav.data.dataLen = (uint)aLawArr.Count;
        bw.Write(titleWav.data.dataLen);
          
        foreach(byte sh in aLawArr)
          bw.Write(sh);

        bw.Close();
        fs.Close();
        CloseWaitWindow();
      }
      catch(Exception excp)
      {
        // The file is released; closing may fail again on what could not be written.
        if(fs != null)
          try { fs.Close(); } catch(Exception) {}
        CloseWaitWindow();
        MessageBox.Show(excp.Message);
      }
    }

    /// <summary>
    /// Saves aLawArr to a path the user picks, replacing an existing file; it does nothing further
    /// if nothing has been encoded.
    /// </summary>
    private void saveNormCompressMenuItem_Click(object sender, System.EventArgs e)
    {
      if(aLawArr.Count == 0)
      {
        MessageBox.Show("Отсутствует нормализованный и сжатый массив. Нормализуйте исходный файл и повторите.");
        return;
      }

      saveFileDialog1.Title = "Сохранение нормализованного и сжатого файла";

      if(saveFileDialog1.ShowDialog() == DialogResult.OK)
      {
        aLawFName = saveFileDialog1.FileName;
        FileInfo fi = new FileInfo(aLawFName);
        if(fi.Exists)
          fi.Delete();
        SaveALawFile();
      }
    }

    /// <summary>
    /// Shows the options dialog on the shared options object and then copies normalizeLevel back.
    /// The new level takes effect only at the next normalize run; aLawArr is not rebuilt here.
    /// </summary>
    private void menuItem20_Click(object sender, System.EventArgs e)
    {
      TOptionsForm optForm = new TOptionsForm();
      optForm.options = this.options;
      optForm.hiLevelIO = hiLevelIO;
      optForm.ShowDialog();
      options.normalizeLevel = optForm.options.normalizeLevel;
      RefreshATSInfo();
    }

    private void infoListBox_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
    {
    }

    private void infoListBox_DisplayMemberChanged(object sender, System.EventArgs e)
    {
    }

    private void infoListBox_SelectedValueChanged(object sender, System.EventArgs e)
    {
    }

    /// <summary>
    /// Selects the last entry, which scrolls the log to its newest line.
    /// </summary>
    private void infoListBox_EnabledChanged(object sender, System.EventArgs e)
    {
      if(infoListBox.Items.Count > 0)
        infoListBox.SetSelected(infoListBox.Items.Count-1, true);
    }

    /// <summary>
    /// Stops any sound started by menuItem12_Click and logs this. The log line is added even when
    /// nothing was playing.
    /// </summary>
    private void menuItem13_Click(object sender, System.EventArgs e)
    {
      // A null sound name with SND_PURGE stops playback for this process.
      PlaySound(null, 
                System.IntPtr.Zero, 
                SND_PURGE);
      infoListBox.Items.Add("Проигрывание файла "+wavPCMFileName+" остановлено");
      infoListBox.Items.Add(new string('-', 200));
      if(infoListBox.Items.Count > 0)
        infoListBox.SetSelected(infoListBox.Items.Count-1, true);
    }

    /// <summary>
    /// Deletes the preview file under startDir and saves the settings while the form is closing.
    /// </summary>
    private void MainForm_Closing(object sender, CancelEventArgs e)
    {
      FileInfo fi = new FileInfo(Path.Combine(options.startDir, "aLawFile.tmp"));
      if(fi.Exists)
        fi.Delete();
      TRecoveryFormsParam rfp = new TRecoveryFormsParam(options, this);
      rfp.SaveParam();
    }

    private void menuItem10_Click(object sender, System.EventArgs e)
    {
      Close();
    }

    private void menuItem2_Click(object sender, System.EventArgs e)
    {
    }

    private void infoListBox_SelectedIndexChanged(object sender, System.EventArgs e)
    {
    }
	}
}

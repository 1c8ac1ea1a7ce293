/*
 * Uploads a prepared A-law sound fragment to the exchange over a serial link and reports the
 * progress in a small dialog. The caller fills aLawArr, fileName and options before the form is
 * shown. Load checks that there is data and fills the labels. The upload button then opens the
 * link, resets the loading streams and requires an MC_IDLE status. It pads and byte-swaps a copy
 * of the data, sends it in MUSIC_FRAGMENT_LENGTH blocks with a 4-byte parameter header, and closes
 * the stream with the last chunk. After every block the 12-byte status reply is decoded into
 * StMusicStatus and checked.
 */
namespace SoundLoader
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;
	using System.IO;
	using System.Threading;
	using COMM500;


	/// <summary>
	/// Dialog that drives one upload per click of burnButton. Load reads aLawArr and fileName, and
	/// the click reads options, so all three must be assigned before the form loads.
	/// </summary>
	public class WrDialogForm : Form
	{
		/// <summary>
		/// Boxed bytes of the A-law data. Load rejects an empty list. The click works on a copy,
		/// and every element must be a boxed byte, because the swap loop casts each one to byte and
		/// Array.Copy unboxes them.
		/// </summary>
		public ArrayList			aLawArr;
		/// <summary>
		/// Used only to show the file's short name in label1. An empty or invalid path makes
		/// FileInfo throw, and Load then closes the form.
		/// </summary>
		public string				fileName;
		/// <summary>
		/// A new link object is created on each click. Every return that follows a successful Open
		/// first calls Close.
		/// </summary>
		HiLevelIO.CHiLevelIO		hiLevelIO;
		/// <summary>
		/// Supplies the port number and speed passed to Open.
		/// </summary>
		public TOptions				options;
		/// <summary>
		/// Holds the most recently decoded status reply. It is overwritten after each read or write
		/// and is only read within the click handler.
		/// </summary>
		StMusicStatus				musicStatus;

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button burnButton;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ComboBox comboBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label deleteLabel;
		private System.Windows.Forms.ComboBox melodyVariantComboBox;
		private System.ComponentModel.IContainer components;
		
		// MC_EXECUTING - соответствует запросу на статус, выполняемый  штатной микропрограммой
		// Это возможно когда загружается новый файл, а старый оказалася не стерт из памяти
		// штатной микропрограммы. В этом случае происходит отправка команды на стирание и 
		// взвод флага команды "Sound Loader" (0-загружен, 1-executing...)
		// И далее будет приниматься результат реконфигурирования под управлением микропрограммы MM2_Switch.
		// Несколько секунд вместо ошибки оператор будет наблюдать надпись "Идет стирание старого звукового фрагмента".
		int					MAX_REQUEST_STATUS_NUM = 20;

		/// <summary>
		/// Only builds the controls; the public fields stay unset until the caller assigns them.
		/// </summary>
		public WrDialogForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The designer container owns imageList1 and toolTip1, so disposing it releases both.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Designer-generated layout. The click compares comboBox1's selected text literally with
		/// "Музыкальная пауза", so editing that item's text changes which fragment type is sent.
		/// The melody items are strings that Convert.ToByte parses.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(WrDialogForm));
			this.label1 = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.burnButton = new System.Windows.Forms.Button();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.cancelButton = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.comboBox1 = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.label2 = new System.Windows.Forms.Label();
			this.melodyVariantComboBox = new System.Windows.Forms.ComboBox();
			this.deleteLabel = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(9, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(376, 22);
			this.label1.TabIndex = 0;
			// 
			// panel1
			// 
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.burnButton);
			this.panel1.Controls.Add(this.cancelButton);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(0, 130);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(314, 40);
			this.panel1.TabIndex = 1;
			// 
			// burnButton
			// 
			this.burnButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)(System.Drawing.FontStyle.Bold)), System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.burnButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.burnButton.ImageIndex = 0;
			this.burnButton.ImageList = this.imageList1;
			this.burnButton.Location = new System.Drawing.Point(144, 9);
			this.burnButton.Name = "burnButton";
			this.burnButton.Size = new System.Drawing.Size(152, 23);
			this.burnButton.TabIndex = 1;
			this.burnButton.Text = "Записать в АТС";
			this.burnButton.Click += new System.EventHandler(this.burnButton_Click);
			// 
			// imageList1
			// 
			this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(8, 9);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 0;
			this.cancelButton.Text = "Отмена";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// comboBox1
			// 
			this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox1.DropDownWidth = 204;
			this.comboBox1.Items.AddRange(new object[] {
														   "Музыкальная пауза",
														   "Голосовое приветствие DISA"});
			this.comboBox1.Location = new System.Drawing.Point(120, 37);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.Size = new System.Drawing.Size(184, 21);
			this.comboBox1.TabIndex = 14;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 40);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(85, 16);
			this.label3.TabIndex = 15;
			this.label3.Text = "Тип записи:";
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(9, 110);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(296, 13);
			this.progressBar1.Step = 1;
			this.progressBar1.TabIndex = 16;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 64);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 18);
			this.label2.TabIndex = 18;
			this.label2.Text = "Ваиант мелодии: ";
			// 
			// melodyVariantComboBox
			// 
			this.melodyVariantComboBox.DisplayMember = "1";
			this.melodyVariantComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.melodyVariantComboBox.Items.AddRange(new object[] {
																	  "0",
																	  "1",
																	  "2",
																	  "3",
																	  "4",
																	  "5",
																	  "6",
																	  "7",
																	  "8",
																	  "9"});
			this.melodyVariantComboBox.Location = new System.Drawing.Point(120, 63);
			this.melodyVariantComboBox.Name = "melodyVariantComboBox";
			this.melodyVariantComboBox.Size = new System.Drawing.Size(121, 21);
			this.melodyVariantComboBox.TabIndex = 19;
			this.melodyVariantComboBox.ValueMember = "1";
			// 
			// deleteLabel
			// 
			this.deleteLabel.Location = new System.Drawing.Point(24, 90);
			this.deleteLabel.Name = "deleteLabel";
			this.deleteLabel.Size = new System.Drawing.Size(272, 16);
			this.deleteLabel.TabIndex = 20;
			// 
			// WrDialogForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(314, 170);
			this.Controls.Add(this.deleteLabel);
			this.Controls.Add(this.melodyVariantComboBox);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.comboBox1);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "WrDialogForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Запись звукового фрагмента в АТС.";
			this.Load += new System.EventHandler(this.WrDialogForm_Load);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// These numeric values are compared directly with StMusicStatus.m_enCause, and their names
		/// appear in the error messages. The numbers must stay as they are.
		/// </summary>
		enum EnMusicCauses						// Причина отрицательного статуса принятого от плат
		{
			MC_INITIALIZE					= 0,
			MC_IDLE							= 1,
			MC_HDW_SCAN_FAILED				= 2,
			MC_HDW_TIMEOUT					= 3,
			MC_HDW_ERROR					= 4,
			MC_HDW_OUT_OF_MEMORY			= 5,
			MC_INVALID_IDENTIFIER			= 6,
			MC_WRONG_IDENTIFIER				= 7,
			MC_OUT_OF_SEQUENCE				= 8,
			MC_MUSIC_IS_TOO_SHORT			= 9,
			MC_SCENARIO_CONFLICT			= 10,
			MC_MUSIC_IS_NOT_FOUND			= 11,
			MC_EXECUTING					= 12,
			MC_RESCAN_COMPLETED				= 13,
			MC_MAX_CAUSE					= 14
		};

		/// <summary>
		/// Decoded from the raw reply with Marshal.PtrToStructure. With default sequential layout,
		/// the four ushorts take 8 bytes and the uint sits at offset 8, giving 12 bytes. The reply
		/// length is checked against that size, and only m_enCause is read in this file.
		/// </summary>
		struct StMusicStatus					// Структура статуса выполнения загрузки файла для внутреннего информирования
		{
			public	ushort			m_enCause;						// Code of exception; 0=Idle
			public	ushort			typeFragment;					// The type of music fragment (0-отсутствует,1-Hold,2-DISA,5-Sys)
			public	ushort			variantFragment;				// The variant type
			public	ushort			lastPacketNum;					// The number of last recieved data packet
			public	uint			freeSpaceInMs;					// Remainig space in milliseconds
		};

		//-------------------------------------------------------------------------------
		// Event handlers
		//
		private void WrDialogForm_Load(object sender, System.EventArgs e)
		{
			// Close is called from inside Load, so the return stops the rest of the setup from
			// running on a form that is closing.
			if (aLawArr.Count == 0)     {
				MessageBox.Show("Нет нормализованного файла. Запись начать нельзя.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.Close();
				return;
			}

			// FileInfo throws for an empty or malformed path, and the catch below turns that into
			// an error and closes the form.
			try {
				// Добавить в заголовок формы выбранный папаметр - имя открытого тек файла
				FileInfo	fi			= new FileInfo(fileName);
				label1.Text = "Звуковой файл: " + fi.Name;
				// Index 0 preselects the holding-music type, so the click always finds a selected
				// item in comboBox1.
				this.comboBox1.SelectedIndex = 0;
				melodyVariantComboBox.SelectedIndex = 0;
				// The variant list is fixed at "0" and disabled, so the user cannot choose another
				// variant from this dialog.
				melodyVariantComboBox.Enabled = false;

			}
			catch {
				// Any failure while filling the labels ends the dialog before the user can start
				// an upload.
				MessageBox.Show("Похоже нет нормализованного файла или какие-то другие проблемы. Запись начать нельзя.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.Close();
			}
		}

		//----------------------------------------------------------------------------
		private void cancelButton_Click(object sender, System.EventArgs e)
		{
			// Only closes the dialog; no link is open between clicks, so there is nothing to
			// release here.
			Close();
		}

		//---------------------------------------------------------------------------
		// Загрузка фрагмента музыки в АТС
		//
		private void burnButton_Click(object sender, System.EventArgs e)
		{
			// Header sent before each block: byte 0 is the melody variant and byte 2 the fragment
			// type, while bytes 1 and 3 stay zero.
			byte[]				paramArr = new byte[4];
			// The padding and the byte swap below work on a copy, so the shared array keeps the
			// compressed order for the next upload, the save and the preview.
			ArrayList			aLawArr = new ArrayList(this.aLawArr);

			// Any selection other than the holding-music text is sent as DISA. With En_MusicTypes
			// that puts 1 or 2 in header byte 2.
			if (comboBox1.SelectedItem.ToString() == "Музыкальная пауза")  paramArr[2] = (byte)En_MusicTypes.MT_HOLDING;
			else  paramArr[2] = (byte)En_MusicTypes.MT_DISA;

			// SelectedIndex is -1 when nothing is chosen, and the upload stops before any link is
			// opened.
			if (melodyVariantComboBox.SelectedIndex < 0)  {
				MessageBox.Show("Не указан вариант мелодии.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			try {
				// Parses the item string, for example "3" becomes 3. A non-numeric item is
				// reported and the click ends.
				paramArr[0] = Convert.ToByte(melodyVariantComboBox.SelectedItem);
			}
			catch (Exception ex)  {
				MessageBox.Show("При обработке варианта мелодии произошла ошибка : " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Open reports failure as a non-empty message string rather than by throwing. An empty
			// string means the port is ready.
			hiLevelIO			= new HiLevelIO.CHiLevelIO();
			string					rz = hiLevelIO.Open(options.nComm, HiLevelIO.TypeOfConnect.AsyncComm, options.commSpeed);
			if (rz != "")  {
				MessageBox.Show(rz, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Имитируем задачу, выполняющую ресет потоков загрузки музыкального фрагмента
			try {
				// Reading MUSIC_RESET_STREAMS resets the exchange's loading streams and returns its current
				// music status in atsArr. Failure here usually means the exchange is busy or the
				// link is down.
				hiLevelIO.ReadTable_500(TCOMM500.MUSIC_RESET_STREAMS_1, TCOMM500.MUSIC_RESET_STREAMS_2);
			}
			catch (Exception ex)  {
				MessageBox.Show("При попытке ресета потоков записи произошла ошибка ( " + ex.Message + "). Вероятно, АТС не готова, попробуйте повторить операцию через 5-6 секунд. А может просто связи нет.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				hiLevelIO.Close();
				return;
			}

			// The reset reply must be exactly the 12-byte StMusicStatus. Any other length stops
			// the upload before the bytes are decoded.
			if (hiLevelIO.atsArr.Length != Marshal.SizeOf(typeof(StMusicStatus)))  {
				MessageBox.Show("Недопустимый размер статуса обработки звуковых фрагментов.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				hiLevelIO.Close();
				return;
			}
			// The reply bytes are copied into unmanaged memory so that PtrToStructure can decode
			// them in the host's byte order. The buffer is freed straight after.
			IntPtr				uPtr				= Marshal.AllocHGlobal(hiLevelIO.atsArr.Length);
			Marshal.Copy(hiLevelIO.atsArr, 0, uPtr, hiLevelIO.atsArr.Length);
			musicStatus							= (StMusicStatus)Marshal.PtrToStructure(uPtr, typeof(StMusicStatus));
			Marshal.FreeHGlobal(uPtr);
			// Only MC_IDLE counts as ready after the reset. Any other cause, including
			// MC_EXECUTING here, ends the click with an information message.
			if (musicStatus.m_enCause != (ushort)EnMusicCauses.MC_IDLE)  {
				MessageBox.Show("Получен некорректный статус (" + ((EnMusicCauses)musicStatus.m_enCause).ToString() + ") т.е. АТС " +
					"сообщает, что не готова к приему звукового фрагмента: " + 
					" Повторите попытку через несколько секунд.", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
				hiLevelIO.Close();
				return;
			}

			// Сюда попадаем только в случае готовности всех плат к приему фрагмента
			// Начинаем загрузку перепаковать aLawMas и отправить его в память АТС			
			byte[]				controlArr		= new byte[TCOMM500.MUSIC_FRAGMENT_LENGTH + paramArr.Length];
			// Sized for one full block plus the 4-byte header. The header is copied once, and each
			// block overwrites only the bytes from offset 4 onward.
			Array.Copy(paramArr, 0, controlArr, 0, paramArr.Length);

			int					i;
			int					pos				= 0;						// Позиция в массиве данных A-закона
			ushort				packetNum		= 0;						// Число пакетов в массиве данных

			// Для корректного отображения гистограммы назначаем значение 256 байтов
			// 512 мс эквивалентно 1 пакету (512/256=2)
			progressBar1.Minimum = 0;
			// The bar counts blocks, rounding up, and uses the length before padding. With
			// MUSIC_FRAGMENT_LENGTH 256 and 1000 bytes this gives 3 + 1 = 4 steps, one for each
			// write below.
			progressBar1.Maximum = aLawArr.Count/TCOMM500.MUSIC_FRAGMENT_LENGTH;
			if (aLawArr.Count%TCOMM500.MUSIC_FRAGMENT_LENGTH != 0) progressBar1.Maximum++;
			progressBar1.Value = 0;

			// Прежде всего при необходимости добьем до конца (до четности)
			if (aLawArr.Count%2 != 0) aLawArr.Add((byte)0);

			// Свопируем в aLawArr младший и старший байты
			// Source[0], Source[1]... превращаются в Source[1], Source[0]...
			for (i = 0; i < aLawArr.Count-1; i += 2)  {
				// Swaps each pair in place: with bytes A B C D, the list becomes B A D C. The
				// padding above guarantees that the last pair is complete.
				byte	sym		= (byte)aLawArr[i];
				aLawArr[i]		= aLawArr[i+1];
				aLawArr[i+1]	= sym;
			}

			//------------------------------------------------------------------------ 
			// Отправка данных в порцинах по 256 байт данных + заголовок
			// aLawArr.Count-1 это размер данных в байтах в массиве
			//
			if (aLawArr.Count > TCOMM500.MUSIC_FRAGMENT_LENGTH)  {
				do {
					// ToArray builds an object array of the whole list, and Array.Copy unboxes the
					// MUSIC_FRAGMENT_LENGTH bytes starting at pos into the payload after the
					// header.
					Array.Copy(aLawArr.ToArray(), pos, controlArr, 4, TCOMM500.MUSIC_FRAGMENT_LENGTH);
					try {
						// packetNum numbers the blocks from 0 in send order and is sent with each
						// one.
						hiLevelIO.WriteTable_500(TCOMM500.MUSIC_WR_BLOCK, packetNum, controlArr);
						// An empty reply skips the status check, and the block counts as accepted.
						if (hiLevelIO.atsArr.Length > 0)  {
							uPtr					= Marshal.AllocHGlobal(hiLevelIO.atsArr.Length);
							Marshal.Copy(hiLevelIO.atsArr, 0, uPtr, hiLevelIO.atsArr.Length);
							musicStatus				= (StMusicStatus)Marshal.PtrToStructure(uPtr, typeof(StMusicStatus));
							Marshal.FreeHGlobal(uPtr);
							// Only MC_EXECUTING, once polling has seen MC_IDLE, lets the loop go
							// on after a non-empty reply. Every other cause, including MC_IDLE and
							// MC_RESCAN_COMPLETED (through default), ends the upload.
							switch (musicStatus.m_enCause)  {
								// The exchange is still erasing the old recording. The status is
								// polled every 500 ms up to MAX_REQUEST_STATUS_NUM times, so 20
								// polls wait about 10 s. The loop stops early once MC_IDLE comes
								// back. A failed poll is swallowed and the next attempt is made;
								// when no poll finds MC_IDLE, the upload stops.
								case (ushort)EnMusicCauses.MC_EXECUTING:
									deleteLabel.Text = "Идет стирание старого звукового фрагмента.";
									// Thread.Sleep below blocks the UI thread, so Refresh forces
									// the erase notice to paint before the waiting starts.
									Refresh();
									int			requestTimeout	= 0;
									// This reuses i, which is free because the swap loop has
									// finished and the block loop steps by pos.
									for (i = 0; i < MAX_REQUEST_STATUS_NUM; i++)  {
										Thread.Sleep(500);
										try {
											// The status is re-read with MUSIC_GET_STATUS during the
											// erase wait. The reset request uses MUSIC_RESET_STREAMS instead.
											hiLevelIO.ReadTable_500(TCOMM500.MUSIC_GET_STATUS_1, TCOMM500.MUSIC_GET_STATUS_2);
											uPtr				= Marshal.AllocHGlobal(hiLevelIO.atsArr.Length);
											Marshal.Copy(hiLevelIO.atsArr, 0, uPtr, hiLevelIO.atsArr.Length);
											musicStatus			= (StMusicStatus)Marshal.PtrToStructure(uPtr, typeof(StMusicStatus));
											Marshal.FreeHGlobal(uPtr);
											if (musicStatus.m_enCause ==  (ushort)EnMusicCauses.MC_IDLE) {
												// Закончили, микропрограмма готова, стерли и встали
												deleteLabel.Text = "";
												Refresh();
												break;
											}
										}
										catch {	// Это штатная загадка механизма - иногда на 200-300мсек происходит обрыв коммуникаций
											// продолжаем, авось устоится
										}										
										requestTimeout++;
									}
									// requestTimeout counts only the polls that did not see
									// MC_IDLE. If MC_IDLE arrives on the third poll, the loop
									// breaks with requestTimeout at 2. It reaches
									// MAX_REQUEST_STATUS_NUM only when no poll succeeded.
									if (requestTimeout == MAX_REQUEST_STATUS_NUM)  {
										MessageBox.Show("Произошел сбой передачи данных при запросе статуса (MC_EXECUTING). ", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
										hiLevelIO.Close();
										return;
									}
									// Leaves the switch only. The block that drew MC_EXECUTING is
									// counted as sent, and the loop goes on to the next packet
									// without sending this one again.
									break;

								case (ushort)EnMusicCauses.MC_HDW_ERROR:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_HDW_OUT_OF_MEMORY:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_HDW_SCAN_FAILED:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_HDW_TIMEOUT:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								// After a data block, MC_IDLE is treated as an invalid answer and
								// ends the upload.
								case (ushort)EnMusicCauses.MC_IDLE:
								{
									MessageBox.Show("Бессмысленный ответ от АТС. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_INITIALIZE:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_INVALID_IDENTIFIER:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_MAX_CAUSE:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_MUSIC_IS_NOT_FOUND:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_MUSIC_IS_TOO_SHORT:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_OUT_OF_SEQUENCE:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_SCENARIO_CONFLICT:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_WRONG_IDENTIFIER:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								// Causes outside the listed values, such as MC_RESCAN_COMPLETED,
								// are shown as their raw number.
								default:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен непонятный статус " + musicStatus.m_enCause.ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}
							}
						}

						// One step per accepted block, matching the block count used for the
						// progress bar's Maximum.
						progressBar1.Value ++;
					}
					catch (Exception ex)  {
						// A transfer exception names the block number that failed and closes the
						// link.
						MessageBox.Show("Произошел сбой передачи данных при отправке блока № " + packetNum + ": " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
						hiLevelIO.Close();
						return;
					}

					// Отправили очередной 256 байтовый пакет. Модифицируем состояние
					packetNum ++;
					// pos always stays a multiple of MUSIC_FRAGMENT_LENGTH, so each block starts
					// right after the previous one.
					pos					+= TCOMM500.MUSIC_FRAGMENT_LENGTH;

				} while (pos + TCOMM500.MUSIC_FRAGMENT_LENGTH <= aLawArr.Count-1);		// Отправляем данные до тех пор, пока остаются непереданные 256 байтные блоки


				// Теперь отправляем то, что осталось  
				if (pos < aLawArr.Count-1)  {
					// Sized for the exact remainder plus the header. With 1000 bytes and a length
					// of 256, the loop leaves pos at 768, so 232 data bytes follow the 4 header
					// bytes. A list of exactly 512 bytes sends its second full block here rather
					// than in the loop.
					controlArr		= new byte[aLawArr.Count - pos + paramArr.Length];
					Array.Copy(paramArr, 0, controlArr, 0, paramArr.Length);
					// Копируем остаток
					Array.Copy(aLawArr.ToArray(), pos, controlArr, 4, aLawArr.Count-pos);

					try {
						// The final chunk goes with MUSIC_CLOSE_STREAM and the next packet number,
						// so the stream is closed by the same write that delivers the last data.
						hiLevelIO.WriteTable_500(TCOMM500.MUSIC_CLOSE_STREAM, packetNum, controlArr);
						if (hiLevelIO.atsArr.Length > 0)  {
							uPtr				= Marshal.AllocHGlobal(hiLevelIO.atsArr.Length);
							Marshal.Copy(hiLevelIO.atsArr, 0, uPtr, hiLevelIO.atsArr.Length);
							musicStatus			= (StMusicStatus)Marshal.PtrToStructure(uPtr, typeof(StMusicStatus));
							Marshal.FreeHGlobal(uPtr);
							switch (musicStatus.m_enCause)  {
								// The status reply to the closing write is handled exactly as for
								// a data block.
								case (ushort)EnMusicCauses.MC_EXECUTING:
									deleteLabel.Text = "Идет стирание старого звукового фрагмента.";
									Refresh();
									int			requestTimeout	= 0;
									for (i = 0; i < MAX_REQUEST_STATUS_NUM; i++)  {
										Thread.Sleep(500);
										try {
											hiLevelIO.ReadTable_500(TCOMM500.MUSIC_GET_STATUS_1, TCOMM500.MUSIC_GET_STATUS_2);
											uPtr				= Marshal.AllocHGlobal(hiLevelIO.atsArr.Length);
											Marshal.Copy(hiLevelIO.atsArr, 0, uPtr, hiLevelIO.atsArr.Length);
											musicStatus			= (StMusicStatus)Marshal.PtrToStructure(uPtr, typeof(StMusicStatus));
											Marshal.FreeHGlobal(uPtr);
											if (musicStatus.m_enCause ==  (ushort)EnMusicCauses.MC_IDLE) {
												// Закончили, микропрограмма готова, стерли и встали
												deleteLabel.Text = "";
												Refresh();
												break;
											}
										}
										catch {	// Это штатная загадка механизма - иногда на 200-300 мсек происходит обрыв коммуникаций
											// продолжаем, авось устоится
										}										
										requestTimeout++;
									}
									if (requestTimeout == MAX_REQUEST_STATUS_NUM)  {
										MessageBox.Show("Произошел сбой передачи данных при запросе статуса (MC_EXECUTING). ", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
										hiLevelIO.Close();
										return;
									}
									break;

								case (ushort)EnMusicCauses.MC_HDW_ERROR:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_HDW_OUT_OF_MEMORY:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_HDW_SCAN_FAILED:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_HDW_TIMEOUT:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								// MC_IDLE in reply to the closing write is also rejected as an
								// invalid answer.
								case (ushort)EnMusicCauses.MC_IDLE:
								{
									MessageBox.Show("Бессмысленный ответ от АТС. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_INITIALIZE:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_INVALID_IDENTIFIER:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_MAX_CAUSE:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_MUSIC_IS_NOT_FOUND:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_MUSIC_IS_TOO_SHORT:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_OUT_OF_SEQUENCE:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_SCENARIO_CONFLICT:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								case (ushort)EnMusicCauses.MC_WRONG_IDENTIFIER:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен статус " + ((EnMusicCauses)musicStatus.m_enCause).ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}

								default:
								{
									MessageBox.Show("Не удалось записать фрагмент. При записи блока " + packetNum + " получен непонятный статус " + musicStatus.m_enCause.ToString(), "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
									hiLevelIO.Close();
									return;
								}
							}
						}
						// The last progress step fills the bar to its Maximum.
						progressBar1.Value ++;
					}
					catch (Exception ex)  {
						MessageBox.Show("При закрытии потока записи произошел сбой : " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
						hiLevelIO.Close();
						return;
					}
				}
			}
			else  {
				// Если данные умещаются в один блок - это команда - закончить запись саунд фрагмента и востановить старый музыкальный фрагмент
				controlArr		= new byte[0];			// Массив нулевой длины - отправляем режим из заголовка (или вообще 0x1289,0)
				try {
					// When the padded data fits in one block, nothing from aLawArr is sent. A
					// zero-length payload with packet 0 only closes the stream, and the progress
					// bar's Maximum of 1 is filled by this single step.
					hiLevelIO.WriteTable_500(TCOMM500.MUSIC_CLOSE_STREAM, 0, controlArr);
					progressBar1.Value ++;
				}
				catch (Exception ex)  {
					MessageBox.Show("При закрытии потока записи произошел сбой : " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
					hiLevelIO.Close();
					return;
				}
			}

			// Reached only after the stream has been closed without error.
			hiLevelIO.Close();
			MessageBox.Show("Загрузка звукового фрагмента в АТС закончена.",
				"", MessageBoxButtons.OK, MessageBoxIcon.Information);

			// Clears the bar after the user dismisses the message so that a repeat upload starts
			// from zero.
			progressBar1.Value = 0;
		}

	}

	// Микропрограмма АТС получает тип фрагмента
	// он д.б. или музыкой или приветствием
	// аналогичный тип описан в MDA API. Есть еще отказ в доступе и Не верный набор
	// но для этого варианта музыка не предусмотрена
	// Отсюда и перевод.
	internal enum En_MusicTypes {MT_HOLDING = 1, MT_DISA = 2,	MT_ACCESS_DENIED = 3,	MT_WRONG_NUMBER = 4,	MT_SYSTEM_MESSAGE = 5};
}

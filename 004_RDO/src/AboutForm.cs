/*
 * Shows a fixed-size About dialog. InitializeComponent builds a white header panel above a
 * one-column table holding labels, two link labels and a close button. The Load handler then
 * replaces the version placeholder text.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ComponentFactory.Krypton.Toolkit;


public sealed class AboutForm : Form {
	public AboutForm() {
		InitializeComponent();
	}

	private void AboutForm_Load(object sender, EventArgs e) {
		var versionParts = Application.ProductVersion.Split(new char[] { '.' });
		textLabel.Text = "Версия " + versionParts[0] + "."  + versionParts[1] + "."  + versionParts[2];
	}

	private void button1_Click(object sender, EventArgs e) {
		Close();
	}

	private void linkLabelEdit2_LinkClicked(object sender, EventArgs e) {
		Process.Start("http://www.vendor.example");
	}

	private void linkLabel1_LinkClicked(object sender, EventArgs e) {
		Process.Start("mailto:admin@support.example");
	}

	protected override void Dispose(bool disposing) {
		if(disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	private void InitializeComponent() {
		var componentResourceManager = new ComponentResourceManager(typeof (AboutForm));
		kryptonPanel2 = new KryptonPanel();
		kryptonPanel1 = new KryptonPanel();
		headerLabel = new KryptonLabel();
		layoutPanel = new TableLayoutPanel();
		textLabel = new KryptonLabel();
		urlLabel = new KryptonLabel();
		copyLabel = new KryptonLabel();
		LinkLabelEdit2 = new KryptonLinkLabel();
		licenseLabel = new KryptonLabel();
		linkLabel1 = new KryptonLinkLabel();
		button1 = new KryptonButton();
		((ISupportInitialize)kryptonPanel2).BeginInit();
		kryptonPanel2.SuspendLayout();
		((ISupportInitialize)kryptonPanel1).BeginInit();
		kryptonPanel1.SuspendLayout();
		layoutPanel.SuspendLayout();
		SuspendLayout();
		kryptonPanel2.AutoSize = true;
		kryptonPanel2.Controls.Add(kryptonPanel1);
		kryptonPanel2.Controls.Add(layoutPanel);
		kryptonPanel2.Location = new Point(0, 0);
		kryptonPanel2.Margin = new Padding(0);
		kryptonPanel2.Name = "kryptonPanel2";
		kryptonPanel2.Size = new Size(335, 241);
		kryptonPanel2.TabIndex = 10;
		kryptonPanel1.Controls.Add(headerLabel);
		kryptonPanel1.Dock = DockStyle.Top;
		kryptonPanel1.Location = new Point(0, 0);
		kryptonPanel1.Name = "kryptonPanel1";
		kryptonPanel1.Size = new Size(335, 66);
		kryptonPanel1.StateCommon.Color1 = Color.White;
		kryptonPanel1.StateCommon.Color2 = Color.White;
		kryptonPanel1.TabIndex = 11;
		headerLabel.Anchor = AnchorStyles.Left;
		headerLabel.LabelStyle = LabelStyle.TitleControl;
		headerLabel.Location = new Point(42, 20);
		headerLabel.Margin = new Padding(0);
		headerLabel.Name = "headerLabel";
		headerLabel.Size = new Size(248, 29);
		headerLabel.TabIndex = 15;
		headerLabel.Values.Text = "Удаленный доступ Evdatec";
		layoutPanel.AutoSize = true;
		layoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		layoutPanel.BackColor = Color.Transparent;
		layoutPanel.ColumnCount = 1;
		layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		layoutPanel.Controls.Add(textLabel, 0, 1);
		layoutPanel.Controls.Add(urlLabel, 0, 4);
		layoutPanel.Controls.Add(copyLabel, 0, 2);
		layoutPanel.Controls.Add(LinkLabelEdit2, 0, 3);
		layoutPanel.Controls.Add(licenseLabel, 0, 5);
		layoutPanel.Controls.Add(linkLabel1, 0, 6);
		layoutPanel.Controls.Add(button1, 0, 7);
		layoutPanel.Dock = DockStyle.Bottom;
		layoutPanel.Location = new Point(0, 66);
		layoutPanel.Name = "layoutPanel";
		layoutPanel.RowCount = 8;
		layoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
		layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
		layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
		layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
		layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
		layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
		layoutPanel.RowStyles.Add(new RowStyle());
		layoutPanel.Size = new Size(335, 175);
		layoutPanel.TabIndex = 11;
		textLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		textLabel.Location = new Point(0, 4);
		textLabel.Margin = new Padding(0);
		textLabel.Name = "textLabel";
		textLabel.Size = new Size(65, 20);
		textLabel.TabIndex = 22;
		textLabel.Values.Text = "Версия 1.x";
		urlLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		urlLabel.Location = new Point(0, 76);
		urlLabel.Margin = new Padding(0);
		urlLabel.Name = "urlLabel";
		urlLabel.Size = new Size(106, 20);
		urlLabel.TabIndex = 23;
		urlLabel.Values.Text = "TORVEDOR;Иванов ИИ";
		copyLabel.Anchor = AnchorStyles.Left;
		copyLabel.Location = new Point(0, 26);
		copyLabel.Margin = new Padding(0);
		copyLabel.Name = "copyLabel";
		copyLabel.Size = new Size(213, 20);
		copyLabel.TabIndex = 20;
		copyLabel.Values.Text = "© 2021 Evdatec Северо-Запад";
		LinkLabelEdit2.Location = new Point(0, 48);
		LinkLabelEdit2.Margin = new Padding(0);
		LinkLabelEdit2.Name = "LinkLabelEdit2";
		LinkLabelEdit2.Size = new Size(127, 20);
		LinkLabelEdit2.TabIndex = 21;
		LinkLabelEdit2.Values.Text = "www.vendor.example";
		LinkLabelEdit2.LinkClicked += linkLabelEdit2_LinkClicked;
		licenseLabel.Anchor = AnchorStyles.Left;
		licenseLabel.Location = new Point(0, 98);
		licenseLabel.Margin = new Padding(0);
		licenseLabel.Name = "licenseLabel";
		licenseLabel.Size = new Size(293, 20);
		licenseLabel.TabIndex = 24;
		licenseLabel.Values.Text = "Лицензия: Для сотрудников ГУП Evdatec";
		linkLabel1.Location = new Point(0, 120);
		linkLabel1.Margin = new Padding(0);
		linkLabel1.Name = "linkLabel1";
		linkLabel1.Size = new Size(109, 20);
		linkLabel1.TabIndex = 25;
		linkLabel1.Values.Text = "mailto://admin@support.example";
		linkLabel1.LinkClicked += linkLabel1_LinkClicked;
		button1.Anchor = AnchorStyles.Right;
		button1.Location = new Point(242, 147);
		button1.Name = "button1";
		button1.TabIndex = 19;
		button1.Values.Text = "Закрыть";
		button1.Click += button1_Click;
		AutoScaleDimensions = new SizeF(6f, 13f);
		AutoScaleMode = AutoScaleMode.Font;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		ClientSize = new Size(382, 281);
		Controls.Add(kryptonPanel2);
		FormBorderStyle = FormBorderStyle.FixedSingle;
		Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "AboutForm";
		ShowIcon = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		Text = "Моя заготовка для RDP WIN клиента 1.0";
		Load += AboutForm_Load;
		((ISupportInitialize)kryptonPanel2).EndInit();
		kryptonPanel2.ResumeLayout(false);
		kryptonPanel2.PerformLayout();
		((ISupportInitialize)kryptonPanel1).EndInit();
		kryptonPanel1.ResumeLayout(false);
		kryptonPanel1.PerformLayout();
		layoutPanel.ResumeLayout(false);
		layoutPanel.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}

	private IContainer components;
	private KryptonPanel kryptonPanel2;
	private KryptonButton button1;
	private KryptonLinkLabel LinkLabelEdit2;
	private KryptonLabel copyLabel;
	private KryptonLabel textLabel;
	private KryptonLinkLabel linkLabel1;
	private KryptonLabel licenseLabel;
	private KryptonLabel urlLabel;
	private TableLayoutPanel layoutPanel;
	private KryptonLabel headerLabel;
	private KryptonPanel kryptonPanel1;
}

/*
 * Shows debug text in a Windows Forms window, with a button that turns on verbose logging through
 * Logger. addText can be called from any thread: off the UI thread it re-invokes itself on the
 * text box's thread, and after the form closes it drops the text. Closing the form sets that flag
 * and raises a static event shared by every Debugger.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WipService
{
	public delegate void DebuggerFunctionHandler();
	public delegate void addTextDelegate(string s);

	public class Debugger : Form
	{
		public Debugger()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox debugtext;
		public void addText(string s){
			if(!closed){
				// Calls from other threads go back through Invoke, and any exception Invoke throws
				// is swallowed, so that text is lost.
				if(debugtext.InvokeRequired){			
					try{
						debugtext.Invoke(new addTextDelegate(addText), new  object[] { s });
					} catch (Exception){
						
					}
				}
				else
					debugtext.AppendText(s+"\n");
			}
		}
		private bool closed = false;
		private static DebuggerFunctionHandler closelisteners;
		public static event DebuggerFunctionHandler DebuggerCloseEvent {
			// Synchronized add and remove stop concurrent subscribers from overwriting each
			// other's combined delegate.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {
				closelisteners = (DebuggerFunctionHandler)System.Delegate.Combine(closelisteners, value);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {
				closelisteners = (DebuggerFunctionHandler)System.Delegate.Remove(closelisteners, value);
			}
		}

		void DebuggerLoad(object sender, EventArgs e)
		{
			
		}
		private System.Windows.Forms.Button button1;
		void DebuggerFormClosed(object sender, FormClosedEventArgs e)
		{
			// Set before notifying, so a listener calling addText gets its text dropped.
			closed = true;
			closelisteners();
		}
		void Button1Click(object sender, EventArgs e)
		{
			Logger.setVerbose(true);
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		void InitializeComponent()
		{
			this.debugtext = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// debugtext
			// 
			this.debugtext.AcceptsReturn = true;
			this.debugtext.Location = new System.Drawing.Point(2, 12);
			this.debugtext.Multiline = true;
			this.debugtext.Name = "debugtext";
			this.debugtext.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.debugtext.Size = new System.Drawing.Size(633, 350);
			this.debugtext.TabIndex = 0;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(2, 368);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(633, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "When the GUI Failes Click Here";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.Button1Click);
			// 
			// Debugger
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(638, 395);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.debugtext);
			this.Name = "Debugger";
			this.Text = "Debugger";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DebuggerFormClosed);
			this.Load += new System.EventHandler(this.DebuggerLoad);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}

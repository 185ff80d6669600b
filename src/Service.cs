/*
 * A form that calls SMF.Refresh once a second on a timer. It closes itself once isRaceHubRunning
 * reports false, and closing stops the timer and closes the SMF.
 */
using System;
using System.Windows.Forms;

namespace RunningProcs_WinForm
{
	public class Service : Form
	{
		SMF smf;
		Timer timer;

		public Service()
		{
			smf = new SMF();
			timer = new Timer();
			timer.Interval = 1000;
			timer.Tick += timer_Tick;
			timer.Start();
		}

		void timer_Tick(object sender, EventArgs e)
		{
			smf.Refresh();
			// The helper only lives as long as its companion does.
			if (!smf.isRaceHubRunning()) Close();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			timer.Stop();
			smf.Close();
			base.OnFormClosed(e);
		}
	}
}

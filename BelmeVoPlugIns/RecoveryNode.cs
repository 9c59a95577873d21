/*
 * Updates a node's firmware in two stages, each reported through notifyHalfDone. The first stage
 * flashes the supplied image. The code then polls for a nonzero model byte and flashes the newest
 * image for that model. step and totalSteps hold the progress state across the two base calls.
 */
namespace BelmeVo.PlugIns
{
	using System;
	using System.Collections.Generic;
	using System.Threading;

	using FirmwareRef = BelmeVo.FirmwareVersion;

	public class RecoveryNode : NodeBase {

		private Action<int, string> notifyPercentDone;
		private int step;
		private int totalSteps;

		public RecoveryNode (BackendPlugIn root, Device bridge, Device node, SimpleIO io, int channel) : base(root, bridge, node, io, channel) {
		}

		public override bool Update(Device node, bool frontEndUpdate) {
			return false;
		}

		/// <summary>
		/// Maps each stage's percent into half the range; for example, step 1 at 40% gives (40 +
		/// 100) / 2 = 70.
		/// </summary>
		private void notifyHalfDone (int wholePercent, string loading) {
			notifyPercentDone((wholePercent + 100 * step) / totalSteps, loading);
		}

		public override string UpdateNode(Action<int, string> notifyPercentDone, SRecord image) {
			totalSteps = 2;
			this.notifyPercentDone = notifyPercentDone;
			step = 0;

			String s = base.UpdateNode(notifyHalfDone, image);
			// A non-empty string from the base update is an error and ends the process.
			if (s != "") {
				return s;
			}

			Returns returns = null;
			Commands commands = new Commands {
				new Command(channel, CommandSize.CmdByte, 0x0),
				new Command(channel, CommandSize.CmdWord, 0x1)
			};

			notifyPercentDone(50, "Recovery");

			// Polls at most 60 times at 250 ms, about 15 seconds, until a nonzero model byte
			// arrives.
			for (int i = 0; i < 60; ++i) {
				Thread.Sleep(250);
				if (io.ReadWrite(out returns, commands)
					&& returns[0].Data[0] != 0) {
					break;
				}
			}

			if (returns == null || returns[0].Data[0] == 0) {
				return "Failed to reset node";
			}

			byte model = returns[0].Data[0];
			List<FirmwareRef> images = Clink.Update.GetUpdateImages(model, 0);
			if (images.Count == 0) {
				return "No firmware image for node " + model;
			}
			// Sorts newest first.
			images.Sort((x, y) => (x.version != y.version) ? ((x.version >= y.version) ? -1 : 1) : 0);

			FirmwareRef bestImage = images[0];
			image = new SRecord(bestImage.Name, bestImage.image);

			step = 1;
			return base.UpdateNode(notifyHalfDone, image);
		}
	}

}

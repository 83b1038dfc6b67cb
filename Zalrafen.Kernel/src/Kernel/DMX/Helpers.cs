/*
 * Decodes an input universe's DMX channels into project data values. It walks the data model tree
 * depth-first, giving each leaf item consecutive channels from baseChannel, and writes a converted
 * value only for items whose channels changed since the caller's lastChannels snapshot. The caller
 * owns that snapshot across calls; it is refreshed after each full pass over an active universe. A
 * data model needing more channels than the universe has ends the pass through a caught index
 * error, logged once per process.
 */
using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.DMX
{
	public static class Helpers
	{
		static bool TooManyChannelsErrorFired = false;

		public static void SetProjectData(IDMXInputUniverse universe, int baseChannel, ProjectData projectData,
			ref byte[] lastChannels)
		{
			int curCh = baseChannel;
			var data = universe.GetChannels();

			// A snapshot from a universe of another size is dropped, so every item counts as
			// changed on this pass.
			if (lastChannels != null && lastChannels.Length != data.Length)
				lastChannels = null;

			var last = lastChannels;

			System.Action<DataItemCollection> recurse = null;
			recurse = items =>
			{
				foreach (var i in items)
				{
					var dmxc = i.DMXChannels;

					if (i is Group g)
					{
						recurse(g.Items);
					}
					else if (dmxc > 0)
					{
						// Without a snapshot every item differs; otherwise only this item's own
						// channels are compared.
						bool differs = last == null;
						for (int d = 0; d < dmxc && !differs; d++)
						{
							if (data[curCh + d] != last[curCh + d])
								differs = true;
						}
						if (differs)
						{
							var tni = (i.Tag as DataItemTag)?.TreeNode;
							var name = tni?.FullName?.Substring(4);
							// Items without a resolvable name still consume their channels, so
							// later items keep their offsets.
							if (name == null)
							{
								curCh += dmxc;
								continue;
							}

							const int MaxBytes = 4;

							// Up to four channels are read big-endian; with two channels mask is
							// 65535, so 0x01,0x00 gives 256.
							var bc = System.Math.Min(dmxc, MaxBytes);
							long mask = (1L << (8 * bc)) - 1;
							long value = 0;
							for (int b = 0; b < bc; b++)
								value = 256 * value + data[curCh + b];

							object cVal = null;
							switch (i)
							{
								case Float df:
									if (df.Min.HasValue && df.Max.HasValue)
										cVal = df.Min.Value + (df.Max.Value - df.Min.Value) * value / mask;
									break;
								case Double dd:
									if (dd.Min.HasValue && dd.Max.HasValue)
										cVal = dd.Min.Value + (dd.Max.Value - dd.Min.Value) * value / mask;
									break;
								case Integer di:
									if (di.Min.HasValue && di.Max.HasValue)
										cVal = (int)(di.Min.Value + ((long)di.Max.Value - di.Min.Value + 1) * value / (mask + 1));
									break;
								case Boolean db:
									cVal = data[curCh] >= 128;
									break;
								case Enum de:
									if (de.Elements.Length > 0)
										cVal = de.Elements[de.Elements.Length * value / (mask + 1)];
									break;
								case Color dc:
									if (dmxc == 4)
										cVal = System.Drawing.Color.FromArgb(data[curCh + 3], // A
											data[curCh + 0], // R
											data[curCh + 1], // G
											data[curCh + 2]); // B
									else if (dmxc == 3)
										cVal = System.Drawing.Color.FromArgb(data[curCh + 0], // R
											data[curCh + 1], // G
											data[curCh + 2]); // B
									break;
								case BooleanArray dba:
									var dba_len = (uint)dmxc;
									// The array is at least MinLength long, only up to MaxLength
									// channels are copied, and any remaining entries stay false or
									// zero.
									if (dba.MinLength != null && dba.MinLength > dba_len)
										dba_len = dba.MinLength.Value;

									var dba_txlen = (uint)dmxc;
									if (dba.MaxLength != null && dba.MaxLength < dba_txlen)
										dba_txlen = dba.MaxLength.Value;

									var dba_cVal = new bool[dba_len];
									for (int s = 0; s < dba_txlen; ++s)
										dba_cVal[s] = data[curCh + s] >= 128;
									cVal = dba_cVal;
									break;
								case ByteArray dba:
									var len = (uint)dmxc;
									if (dba.MinLength != null && dba.MinLength > len)
										len = dba.MinLength.Value;
									var txlen = (uint)dmxc;
									if (dba.MaxLength != null && dba.MaxLength < txlen)
										txlen = dba.MaxLength.Value;

									var ba_cVal = new byte[len];
									System.Array.Copy(data, curCh, ba_cVal, 0, txlen);
									cVal = ba_cVal;
									break;
								case Zalrafen.Remoting4.SceneModel.Trigger dt:
									// Fires only on a rising edge across 128, and never on a pass
									// without a snapshot.
									if (data[curCh] >= 128 && last != null && last[curCh] < 128)
										projectData.GetSetData(0, name, null, true, null, out _);
									break;
								default:
									throw new System.NotImplementedException($"{i.Name}: {i.GetType()}");
							}

							if (cVal != null)
								projectData.GetSetData(0, name, cVal, true, null, out _);
						}
						curCh += dmxc;
					}
				}
			};

			try
			{
				if (universe.Active)
				{
					recurse(projectData.DataModel.Items);

					// The snapshot is updated only for active universes and only after the whole
					// tree decoded without an index error.
					if (lastChannels == null)
						lastChannels = new byte[data.Length];
					System.Array.Copy(data, lastChannels, data.Length);
				}
			}
			catch (System.IndexOutOfRangeException)
			{
				// The flag is static, so the error is logged once for all universes and calls.
				if (!TooManyChannelsErrorFired)
				{
					VLog.Error(SR.ArtNet_Module, SR.E21206, VPopup.DesignOnly);
					TooManyChannelsErrorFired = true;
				}
			}
		}
	}
}

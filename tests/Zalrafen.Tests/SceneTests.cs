/*
 * Tests the core scene model on small scenes of FloatValue nodes. A property binding carries a
 * source value to its target when the scene is validated. Round trips through VBinaryFormatter
 * show that bindings and externals survive serialization. TwoNodes builds the shared setup, and
 * the selection test checks how far VAdvancedSelection follows bindings.
 */
using System;
using System.IO;
using Xunit;
using Zalrafen.Basics;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Tests
{
	/// <summary>The kernel core: a scene of two value nodes, the second's input bound to the first's output.</summary>
	public class SceneTests
	{
		/// <summary>
		/// Builds a scene in which b's Value is bound to a's Value; the binding is returned so a
		/// test can undo it.
		/// </summary>
		private static VScene TwoNodes(out FloatValue a, out FloatValue b, out VPropertyBinding binding)
		{
			var scene = new VScene();
			a = new FloatValue(scene, "a");
			b = new FloatValue(scene, "b");
			binding = VBinding.BindProperty(a, "Value", b, "Value");
			return scene;
		}

		[Fact]
		public void LinkPassesTheValueWhenValidatedAndSurvivesTheSceneFormat()
		{
			FloatValue a, b; VPropertyBinding binding;
			var scene = TwoNodes(out a, out b, out binding);
			a.Value = 2.5f;
			// Values travel along bindings only in the validate phase, not when a.Value is set.
			scene.Phase_Validate(null, null);
			Assert.Equal(2.5f, b.Value);

			var stream = new MemoryStream();
			// Written and read back with the same format name; the binding must still work on the
			// copies, as the 4f check shows.
			new VBinaryFormatter("Scene").Serialize(stream, scene);
			stream.Position = 0;
			var back = (VScene)new VBinaryFormatter("Scene").Deserialize(stream);
			var a2 = (FloatValue)back.Components["a"];
			var b2 = (FloatValue)back.Components["b"];
			Assert.Equal(2.5f, a2.Value);
			Assert.Equal(2.5f, b2.Value);
			a2.Value = 4f;
			back.Phase_Validate(null, null);
			Assert.Equal(4f, b2.Value);
		}

		[Fact]
		public void ExternalKeepsItsNameAndFolderThroughTheSceneFormat()
		{
			var scene = new VScene();
			var a = new FloatValue(scene, "a");
			a.Externalized = true;
			var vp = ((VPropertyDescriptor)a.Properties["Value"]).VProperty;
			// MakeExtern creates the external, which is then renamed; its path is the node's name
			// followed by the external's name.
			vp.MakeExtern();
			vp.External.Name = "Speed";
			Assert.Equal("a/Speed", scene.CollectExternals().GetPath(vp.External));

			var stream = new MemoryStream();
			new VBinaryFormatter("Scene").Serialize(stream, scene);
			stream.Position = 0;
			var back = (VScene)new VBinaryFormatter("Scene").Deserialize(stream);
			var vp2 = ((VPropertyDescriptor)back.Components["a"].Properties["Value"]).VProperty;
			Assert.Equal("a/Speed", back.CollectExternals().GetPath(vp2.External));
			vp2.UnmakeExternal();
			// After UnmakeExternal the node's folder is still listed but holds no externals.
			Assert.Equal(0, back.CollectExternals().SubFolders[0].Count);
		}

		[Fact]
		public void UnboundInputKeepsItsLastValue()
		{
			FloatValue a, b; VPropertyBinding binding;
			var scene = TwoNodes(out a, out b, out binding);
			a.Value = 1f;
			scene.Phase_Validate(null, null);
			// After unbinding, b stays at the last value passed, 1, while a moves on to 7.
			binding.TargetP.Unbind();
			a.Value = 7f;
			scene.Phase_Validate(null, null);
			Assert.Equal(1f, b.Value);
			Assert.Null(binding.TargetP.Binding);
		}

		[Fact]
		public void ContentSelectionReachesBoundNodesToItsDepth()
		{
			var scene = new VScene();
			var a = new FloatValue(scene, "a");
			var b = new FloatValue(scene, "b");
			var c = new FloatValue(scene, "c");
			VBinding.BindProperty(a, "Value", b, "Value");
			VBinding.BindProperty(b, "Value", c, "Value");
			var sel = new VAdvancedSelection(SelectionType.Selectable, uint.MaxValue);
			int updates = 0;
			sel.Updated += (s, e) => updates++;

			// Changes made between BeginUpdate and EndUpdate raise Updated only once.
			sel.BeginUpdate();
			sel.Add(c);
			sel.EndUpdate();
			Assert.Equal(1, updates);
			// At the default depth, the selection follows one binding back from c to b, and b is
			// marked as having further sources.
			Assert.Equal(new IVComponent[] { c, b }, sel.IndirectSelection);
			Assert.Equal(ExpandableMode.MoreSources, sel.GetExpandableMode(b) & ExpandableMode.Expandable);
			Assert.Single(sel.AllBindings);

			// Depth 2 reaches a, so b has nothing left to expand and both bindings are collected.
			sel.Depth = 2;
			Assert.Equal(new IVComponent[] { c, b, a }, sel.IndirectSelection);
			Assert.Equal(ExpandableMode.No, sel.GetExpandableMode(b) & ExpandableMode.Expandable);
			Assert.Equal(2, sel.AllBindings.Length);
		}
	}
}

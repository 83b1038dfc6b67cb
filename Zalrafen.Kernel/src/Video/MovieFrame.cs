/*
 * Plays a movie file into a texture and publishes the clip's properties and state as outputs.
 * ValidateComponent2 does all the work, one block per input group: group A obtains the clip player
 * resource from the renderer's resource manager, B switches playback on or off, C seeks, D
 * preloads the loop frame, and Z polls the player and refreshes every output, flagging group a or
 * z when a value changes. The fields disablePending, seekPending and playerEnabled carry requests
 * and GPU-memory accounting from one validation pass to the next. Serialize and Deserialize must
 * use the same field order, and older versions get default values on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;
using System.Runtime.Serialization;
using System.Drawing;
using System.Drawing.Design;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Engine;
using Zalrafen.ImageProc;
using System.Collections.Concurrent;
using System.ComponentModel;
using Zalrafen.Kernel.Sys;

using static Zalrafen.Video.ClipEngine;
using static Zalrafen.Video.ClipEngine.FFAPI;

namespace Zalrafen.Video
{
   /// <summary>
   /// A component that can play a movie.
   /// </summary>
   [CustomVerbs("Zalrafen.Designer.Wizards.MovieClipConfigCV, Zalrafen.Designer", typeof(ICustomVerbs))]
   [MetaData]
   public class MovieFrame : TextureBase, IMovieClip,
                                                  IManagedCategories, IValueGenerator, IUriLoader,
                                                  IDynamicEdit, IDynamicIcon, IPipeIndexDependant
                                                  ,IExposeToSolidLayer
   {
      /// <summary>
      /// Always reports that this clip has an options object, which here is the Options property.
      /// </summary>
      bool IMovieClip.HasOptions
      {
         get
         {
            return true;
         }
      }

      /// <summary>
      /// Supplies the mode, buffer count and decoder flags that group A passes into the player
      /// parameters; changing it through the property marks the scene for saving.
      /// </summary>
      private MovieClipOptions options;

      /// <summary>
      /// Gets or sets the Options
      /// </summary>
      public MovieClipOptions Options
      {
         get { return options; }
         set 
         {
            options = value;

            // Ensure the scene is marked dirty
            VScene s = Site as VScene;
            // The site may not be a VScene, or may have no scene handle yet (as during
            // construction), so both are checked before the scene is marked dirty.
            if ((s != null) && (s.SceneHandle != null))
               s.SceneHandle.NeedSave = true;
         }
      }

      #region Inputs

      /// <summary>
      /// File, Async, AutoMipMap, Hint and NoMovieColor belong to groups A, B, C, D and Z, so
      /// changing any of them rebuilds the player and reruns every validation step; Enabled is only
      /// in B, Frame in C and Loop in D.
      /// </summary>
      private VUri _File;
      private VBoolean _Enabled;
      private VBoolean _Async;
      private VBoolean _AutoMipMap;
      private VInt32 _Hint;
      private VInt32 _NoMovieColor;
      private VInt32 _Frame;
      private VInt32 _Loop;

      #endregion

      #region Outputs

      /// <summary>
      /// The size, frame-rate and frame-count outputs start at -1 as the "unknown" value and are
      /// refreshed only by the group Z block.
      /// </summary>
      private VInt32 _Width;
      private VInt32 _Height;
      private VSingle _FPS;
      private VInt32 _FrameCount;

      /// <summary>
      /// Holds the player's metadata as an XML string; changes to it flag output group a rather
      /// than z.
      /// </summary>
      private VString _Meta;

      private VBoolean _IsLoaded;
      private VBoolean _IsEnabled;

      /// <summary>
      /// Fired through EnqueueFire from ValidateComponent2; Loaded fires when IsLoaded turns true,
      /// and Error fires on a missing player, a FileNotFound change or an error signal.
      /// </summary>
      private VStaticEvent _Loaded;
      private VStaticEvent _Error;

      private VInt32 _ErrorCode;
      private VSingle _MemoryMB;

      #endregion

      /// <summary>
      /// These are the groups ValidateComponent2 tests for; every input field's group mask is drawn
      /// from this set.
      /// </summary>
      protected override BGroup InputGroups
      {
         get
         {
            return BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z;
         }
      }

      /// <summary>
      /// Filled in by Deserialize and read by OnDeserialization to decide whether NoMovieColor must
      /// be migrated from the options.
      /// </summary>
      private byte version;
      



      /// <summary>
      /// The current player resource; it is passed back into GetResource so the resource manager
      /// can reuse it or replace it.
      /// </summary>
      private MovieClipAdvanced.VResClipPlayer resClipPlayer;
      /// <summary>
      /// Tracks whether GPU memory for the player was last reported as in use, so
      /// UpdateGPUMemoryValues is called only when the enabled state actually changes.
      /// </summary>
      private bool playerEnabled;

      /// <summary>
      /// The metadata list last turned into Meta. It is compared by reference, so a new list object
      /// from the player triggers regeneration even when its contents are equal.
      /// </summary>
      private List<Tuple<int, string, string, string>> lastMetadata;
      /// <summary>
      /// The site's pipe index when the player was last requested; PipeIndexChanged compares
      /// against it to decide whether group A must run again.
      /// </summary>
      private int? lastPipeIndex = null;

      /// <summary>
      /// Set when a player is created while Enabled is false. The disable is held back until the
      /// player's state reaches PS_Play, and the group B block does nothing while this is set.
      /// </summary>
      private bool disablePending = false;
      /// <summary>
      /// Set when an async load starts at a non-zero frame. While it is true, IsLoaded stays false
      /// and group C is invalidated again after each pass until the seek succeeds.
      /// </summary>
      private bool seekPending = false;
      


      /// <summary>
      /// Constructs a new MovieFrame
      /// </summary>
      /// <param name="site">Site this Node will be placed in</param>
      /// <param name="name">Name of this Node</param>
      public MovieFrame(VSite site, string name)
         : base(site, name)
      {
         // Goes through the property setter. Site-dependent dirty marking only happens once a
         // scene handle exists.
         this.Options = MovieClipOptions.DefaultFrames;

         #region Setup Fields

         // The movie file is in every input group, so assigning a new file recreates the player
         // and refreshes all outputs.
         _File = new VUri(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this);
         _Enabled = new VBoolean(BGroup.B, this, true);
         _Async = new VBoolean(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, false);
         _AutoMipMap = new VBoolean(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, true);
         _Hint = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)(GammaAndPremul.PremultipliedLinearInput));
         _NoMovieColor = new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)(NullTextureImage.Black));

         // File and Frame are the favored members of this node.
         _File.Favored = true;

         _Frame = new VInt32(BGroup.C, this, 0);
         _Frame.Favored = true;

         // -1 disables looping, matching the MinMax(-1) lower bound on Loop.
         _Loop = new VInt32(BGroup.D, this, -1);

         _Width = new VInt32(BGroup.z, this, -1);
         _Height = new VInt32(BGroup.z, this, -1);
         _FPS = new VSingle(BGroup.z, this, -1.0f);
         _FrameCount = new VInt32(BGroup.z, this, -1);

         // Meta starts empty and is emptied again whenever the player changes or its metadata
         // cannot be converted.
         _Meta = new VString(BGroup.a, this, "");

         _IsLoaded = new VBoolean(BGroup.z, this, false);
         _IsEnabled = new VBoolean(BGroup.z, this, false);

         _Loaded = new VStaticEvent(BGroup.z, this, "Loaded", "State");
         _Error = new VStaticEvent(BGroup.z, this, "Error", "State");

         _ErrorCode = new VInt32(BGroup.z, this, 0);
         _MemoryMB = new VSingle(BGroup.z, this, 0.0f);

         #endregion
      }



      #region Properties

      #region Movie

      /// <summary>
      /// The movie file to play.
      /// </summary>
      [VBindable]
      [VCategory("Movie")]
      [DefaultValue(null)]
      [Sort(1, 0)]
      [Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
      public Uri File
      {
         get
         {
            return _File.Value;
         }
         set
         {
            _File.SetValue(value);
         }
      }

      /// <summary>
      /// Gets or sets whether the movie is currently playing or not.
      /// </summary>
      [VBindable]
      [VCategory("Movie")]
      [DefaultValue(true)]
      [Sort(2, 0)]
      public bool Enabled
      {
         get
         {
            return _Enabled.Value;
         }
         set
         {
            _Enabled.SetValue(value);
         }
      }

      /// <summary>
      /// If true, the movie will be loaded asynchronously in the background. 
      /// </summary>
      [VBindable]
      [VCategory("Movie")]
      [DefaultValue(false)]
      [Sort(4, 0)]
      public bool Async
      {
         get
         {
            return _Async.Value;
         }
         set
         {
            _Async.SetValue(value);
         }
      }

      /// <summary>
      /// Controls whether the texture has mipmaps. 
      /// Mipmaps increase texture sizes by 50% but ensure the texture can be seen properly at small sizes.
      /// </summary>
      [VBindable]
      [VCategory("Movie")]
      [DefaultValue(true)]
      [Sort(5, 0)]
      public bool AutoMipMap
      {
         get
         {
            return _AutoMipMap.Value;
         }
         set
         {
            _AutoMipMap.SetValue(value);
         }
      }

      /// <summary>
      /// Gets or sets what gamma/premultiplication to put on the texture / what the source ("movie") is using.
      /// 
      /// Check also the metadata for any gamma/colorspace information, as a movie can contain all modes and can be wrongly specified.
      /// Metadata is always a hint as to what a movie is / was using. It does not have to be correct.
      /// </summary>
      [VBindable]
      [VCategory("Movie")]
      [DefaultValue(GammaAndPremul.PremultipliedLinearInput)]
      [Sort(7, 0)]
      public GammaAndPremul Hint
      {
         get
         {
            return (GammaAndPremul)_Hint.Value;
         }
         set
         {
            _Hint.SetValue((int) value);
         }
      }

      /// <summary>
      /// Gets or sets what color/image to show when the movie is not playing
      /// </summary>
      [VBindable]
      [VCategory("Movie")]
      [DefaultValue(NullTextureImage.Black)]
      [Sort(10, 0)]
      public NullTextureImage NoMovieColor
      {
         get
         {
            return (NullTextureImage)this._NoMovieColor.Value;
         }
         set
         {
            _NoMovieColor.SetValue((int) value);
         }
      }

      #endregion

      #region Control

      /// <summary>
      /// Gets or sets the current frame of the movie.
      /// </summary>
      [VBindable]
      [VCategory("Control")]
      [DefaultValue(0)]
      [Sort(1, 0)]
      [MinMax(0)]
      public int Frame
      {
         get
         {
            return _Frame.Value;
         }
         set
         {
            _Frame.SetValue(value);
         }
      }

      /// <summary>
      /// Sets the movie to loop back to the given frame after it ended. Use -1 to disable looping or 0 to loop to the movie's begin. Note that this allows preloading for smooth animations and resets when you change it.
      /// </summary>
      [VBindable]
      [VCategory("Control")]
      [DefaultValue(-1)]
      [Sort(1, 0)]
      [MinMax(-1)]
      public int Loop
      {
         get
         {
            return _Loop.Value;
         }
         set
         {
            _Loop.SetValue(value);
         }
      }

      #endregion

      #region State

      /// <summary>
      /// Gets the width in pixels of the movie.
      /// </summary>
      [VCategory("Movie")]
      [VBindable(VBindableSupport.Source)]
      [Sort(1, 0)]
      public int Width
      {
         get
         {
            return _Width.Value;
         }
      }

      /// <summary>
      /// Gets the height in pixels of the movie.
      /// </summary>
      [VCategory("Movie")]
      [VBindable(VBindableSupport.Source)]
      [Sort(2, 0)]
      public int Height
      {
         get
         {
            return _Height.Value;
         }
      }

      /// <summary>
      /// Gets the framerate in frames per seconds.
      /// </summary>
      [VCategory("Movie")]
      [VBindable(VBindableSupport.Source)]
      [Sort(3, 0)]
      public float FPS
      {
         get
         {
            return (float)_FPS.Value;
         }
      }

      /// <summary>
      /// Gets the number of frames in this movie.
      /// </summary>
      [VCategory("Movie")]
      [VBindable(VBindableSupport.Source)]
      [Sort(4, 0)]
      public int FrameCount
      {
         get
         {
            return _FrameCount.Value;
         }
      }

      [VCategory("Movie")]
      [VBindable(VBindableSupport.Source)]
      [Sort(5, 0)]
      public string Meta
      {
         get
         {
            return _Meta.Value;
         }
      }

      /// <summary>
      /// Gets whether the file currently being watched exists and is loaded.
      /// </summary>
      [VCategory("State")]
      [VBindable(VBindableSupport.Source)]
      [Sort(1, 0)]
      public bool IsLoaded
      {
         get
         {
            return _IsLoaded.Value;
         }
      }

      /// <summary>
      /// Gets whether playback is currently enabled.
      /// </summary>
      [VCategory("State")]
      [VBindable(VBindableSupport.Source)]
      [Sort(2, 0)]
      public bool IsEnabled
      {
         get
         {
            return _IsEnabled.Value;
         }
      }

      [VCategory("State")]
      [VBindable(VBindableSupport.Source)]
      [Sort(1, 0)]
      public AVError ErrorCode
      {
         get
         {
            return (AVError)_ErrorCode.Value;
         }
      }

      [VCategory("State")]
      [VBindable(VBindableSupport.Source)]
      [Sort(2, 0)]
      public float MemoryMB
      {
         get
         {
            return (float)_MemoryMB.Value;
         }
      }

      #endregion

      #endregion


      #region Serialization

      /// <summary>
      /// Serializes this instance.
      /// </summary>
      /// <param name="serializer">The serializer.</param>
      /// <param name="context">The context.</param>
      protected override void Serialize(ISerializer serializer, StreamingContext context)
      {
         // The write order must match Deserialize exactly. _Loop is written after the options, not
         // with the other inputs, because it was added in version 6 and the read side expects it
         // there.
         serializer.WriteVersion(6, Zalrafen6.V6_05, "MovieFrame");

         serializer.Write(_File);
         serializer.Write(_Enabled);
         serializer.Write(_Async);
         serializer.Write(_AutoMipMap);
         serializer.Write(_Hint);
         serializer.Write(_NoMovieColor);
         serializer.Write(_Frame);
         serializer.Write(_Width);
         serializer.Write(_Height);
         serializer.Write(_FPS);
         serializer.Write(_FrameCount);
         serializer.Write(_Meta);
         serializer.Write(_IsLoaded);
         serializer.Write(_IsEnabled);
         serializer.Write(_Loaded);
         serializer.Write(_Error);
         serializer.Write(_ErrorCode);
         serializer.Write(_MemoryMB);

         // Options
         serializer.Write(options);

         // Stuff added in V6
         serializer.Write(_Loop);

         // Serialize the basics
         base.Serialize(serializer, context);
      }

      /// <summary>
      /// Deserializes this instance.
      /// </summary>
      /// <param name="deserializer">The deserializer.</param>
      /// <param name="context">The context.</param>
      protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
      {
         // Readers for versions 5 and older still get the same trailing fields; only Hint and
         // NoMovieColor depend on this number.
         version = deserializer.ReadVersion(6);

         // Inputs and Outputs
         _File = (VUri)deserializer.ReadObject();
         _Enabled = (VBoolean)deserializer.ReadObject();
         _Async = (VBoolean)deserializer.ReadObject();
         _AutoMipMap = (VBoolean)deserializer.ReadObject();
         // Streams older than version 5 have no Hint entry, so a default premultiplied-linear
         // input is created instead of reading.
         _Hint = (version >= 5) ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)(GammaAndPremul.PremultipliedLinearInput));
         // Streams older than version 6 have no NoMovieColor entry. The default is replaced in
         // OnDeserialization with the value stored in options.NullTexture, once the options object
         // is fully restored.
         _NoMovieColor = (version >= 6) ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.A | BGroup.B | BGroup.C | BGroup.D | BGroup.Z, this, (int)(NullTextureImage.Black));
         _Frame = (VInt32)deserializer.ReadObject();
         _Width = (VInt32)deserializer.ReadObject();
         _Height = (VInt32)deserializer.ReadObject();
         _FPS = (VSingle)deserializer.ReadObject();
         _FrameCount = (VInt32)deserializer.ReadObject();
         _Meta = (VString)deserializer.ReadObject();
         _IsLoaded = (VBoolean)deserializer.ReadObject();
         _IsEnabled = (VBoolean)deserializer.ReadObject();
         _Loaded = (VStaticEvent)deserializer.ReadObject();
         _Error = (VStaticEvent)deserializer.ReadObject();
         _ErrorCode = (VInt32)deserializer.ReadObject();
         _MemoryMB = (VSingle)deserializer.ReadObject();

         // Options
         options = (MovieClipOptions)deserializer.ReadObject();

         // Stuff added in V6
         _Loop = (VInt32)deserializer.ReadObject();

         // Deserialize the basics
         base.Deserialize(deserializer, context);
      }

      /// <summary>
      /// Runs when the entire object graph has been deserialized.
      /// </summary>
      /// <param name="sender">The object that initiated the callback.</param>
      protected override void OnDeserialization(object sender)
      {
         // Migrate old saved value from options.NullTexture
         if (version < 6)
            _NoMovieColor.SetValue((int)options.NullTexture);

         // done
         base.OnDeserialization(sender);
      }

      #endregion

      #region IManagedCategories Members

      /// <summary>
      /// The order in which the property categories are shown; the names match the VCategory
      /// attributes on the properties.
      /// </summary>
      [Localizable(false)]
      private static string[] SORTED = {
         "Movie", "Control", "State",
      };

      /// <summary>
      /// No category starts collapsed.
      /// </summary>
      [Localizable(false)]
      private static string[] COLLAPSED = 
      {
      };

      /// <summary>
      /// Gets a value indicating whether this instance can sort.
      /// </summary>
      /// <value>
      ///   <c>true</c> if this instance can sort; otherwise, <c>false</c>.
      /// </value>
      bool IManagedCategories.CanSort
      {
         get { return true; }
      }

      /// <summary>
      /// Gets the sorted cats.
      /// </summary>
      /// <returns></returns>
      string[] IManagedCategories.GetSortedCats()
      {
         return SORTED;
      }

      /// <summary>
      /// Gets the default collapsed.
      /// </summary>
      /// <returns></returns>
      string[] IManagedCategories.GetDefaultCollapsed()
      {
         return COLLAPSED;
      }

      #endregion



      /// <summary>
      /// Invalidates the component
      /// </summary>
      /// <param name="renderer">The renderer</param>
      /// <param name="device">The device</param>
      /// <param name="groups">Input Groups that needs validation</param>
      /// <returns>Output Groups that will be valid</returns>
      protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
      {
         // Group A (re)acquires the player from the resource manager using the current file,
         // options and flags, and then resets the per-player state.
         if ((groups & BGroup.A) != 0)
         {
            // Async loading is honored only when the renderer does not force synchronous
            // validation; this local value only decides seekPending, while the raw _Async value
            // goes into the player parameters.
            bool async = _Async.Value && !renderer.ForceSyncValidation;

            // The previous player is captured so that a replaced player can be detected after
            // GetResource returns.
            var oldPlayer = resClipPlayer != null ? resClipPlayer.Player : null;

            // The parameters built below carry the file, options, async, mipmap, enabled, hint and
            // no-movie-colour values; the player starts in PlayMode.Pause with LoopMode.Disable,
            // and the Frame and Loop inputs are applied later by groups C and D.
            lastPipeIndex = Site.PipeIndex;

            // Resource
            resClipPlayer = (MovieClipAdvanced.VResClipPlayer)renderer.ResourceManager.GetResource(this,
                                          resClipPlayer,
                                          MovieClipAdvanced.ClipPlayerRG.SINGLETON,
                                          new MovieClipAdvanced.ClipPlayerPS(GetHashCode(),
                                                           _File.Value,
                                                           Options.Mode,
                                                           Options.BufferCount,
                                                           _Async.Value,
                                                           false,
                                                           _AutoMipMap.Value,
                                                           PlayMode.Pause,
                                                           -1,
                                                           0,
                                                           0.0f,
                                                           0.0f,
                                                           -1.0f,
                                                           -1.0f,
                                                            LoopMode.Disable,
                                                           _Enabled.Value,
                                                           DeInterlaceMode.Off,
                                                           ClipEngine.AVColorSpace.UnknownOrAuto,
                                                           OverrideColorRange.Off,
                                                           Options.DisableThreading,
                                                           Options.DisableCompensation,
                                                           Options.IgnoreDuration,
                                                           Options.DeClick,
                                                           Hint,
                                                           NoMovieColor,
                                                           0.0f,
                                                           false,
                                                           0), device);

            // A disabled node still creates its player enabled-state request here, but applying
            // the disable is deferred to group Z once the player reaches PS_Play.
            disablePending = !_Enabled.Value;
            // Example: with Async true and Frame 120, seekPending becomes true because the player
            // is not ready yet, and Z keeps invalidating C until the seek can be issued. With
            // Frame 0, no pending seek is needed.
            seekPending = async && (_Frame.Value != 0);

            var newPlayer = resClipPlayer != null ? resClipPlayer.Player : null;

            // A new or changed texture resource makes output group a dirty.
            if (_Texture.SetValue(resClipPlayer))
               groups |= BGroup.a;

            // No player behind the resource means the load failed, so Error is queued right away.
            if (newPlayer == null)
               _Error.EnqueueFire(EventArgs.Empty);

            // playerEnabled starts from the player's own state, so GPU memory accounting in groups
            // B and Z begins from what the player reports.
            if (newPlayer != null)
               playerEnabled = newPlayer.Enabled;
            else
               playerEnabled = false;

            // On a player change, lastMetadata is set to a fresh empty list that can never be the
            // player's list, so group Z always rebuilds Meta for the new player.
            if (oldPlayer != newPlayer)
            {
               lastMetadata = new List<Tuple<int, string, string, string>>();

               if (_Meta.SetValue(""))
                  groups |= BGroup.a;
            }
         }

         // Group B pushes Enabled to the player. It is skipped while a disable is still pending
         // from group A.
         if ((groups & BGroup.B) != 0)
         {
            if ((resClipPlayer != null) && (resClipPlayer.Player != null) && (! disablePending))
            {
               // When going from enabled to disabled, the GPU memory release is reported first;
               // re-enabling is accounted for in group Z once the player reports itself enabled.
               if (playerEnabled && (!_Enabled.Value))
               {
                  renderer.ResourceManager.UpdateGPUMemoryValues(resClipPlayer, true);
                  playerEnabled = false;
               }

               resClipPlayer.Player.Enabled = _Enabled.Value;
            }
         }

         // Marks a seek issued during this pass, so the Z block below keeps IsLoaded false until a
         // later pass.
         bool seekRequested = false;
         if ((groups & BGroup.C) != 0)
         {
            var player = resClipPlayer != null ? resClipPlayer.Player : null;
            // A seek needs a ready and enabled player; otherwise seekPending stays as it is and
            // group Z schedules group C again.
            if ((player != null) && player.IsReady && Enabled)
            {
               player.Seek(Frame);
               seekPending = false;
               seekRequested = true;
            }
         }

         // Group D asks the loaded player to preload the loop target frame. Any exception is
         // swallowed so that a failed preload does not stop the rest of validation.
         if ((groups & BGroup.D) != 0)
         {
            var player = resClipPlayer != null ? resClipPlayer.Player : null;
            if ((player != null) && player.Loaded && Enabled)
            {
               try
               {
		            player.PreloadLoopFrame(Loop);
               }
               catch(Exception)
               {
                  // Never mind
               }
            }
         }

         // Group Z polls the player and copies its state into the outputs, raising a or z for
         // every value that changed.
         if ((groups & BGroup.Z) != 0)
         {
            var player = resClipPlayer != null ? resClipPlayer.Player : null;

            // Falls back to null metadata when there is no player, which then clears Meta.
            List<Tuple<int, string, string, string>> metadata = player != null ? player.Metadata : null;

            if (lastMetadata != metadata)
            {
               lastMetadata = metadata;

               if (lastMetadata == null)
               {
                  if (_Meta.SetValue(""))
                     groups |= BGroup.a;
               }
               else
               {
                  try
                  {
                     // The metadata is converted to an XML string; if the conversion throws, Meta
                     // is emptied instead of keeping stale text.
                     if (_Meta.SetValue(MovieClipAdvanced.GenerateXmlMetaData(lastMetadata).ToString()))
                        groups |= BGroup.a;
                  }
                  catch (Exception)
                  {
                     // Never mind
                     if (_Meta.SetValue(""))
                        groups |= BGroup.a;
                  }
               }
            }

            // Without a resource the error is Ok, a resource without a player is InternalError,
            // and otherwise the player's own code is used. For example, a failed open with a
            // resource but no player gives InternalError.
            AVError ae = resClipPlayer == null ? AVError.Ok : player == null ? AVError.InternalError : player.ErrorCode;

           // The following steps run only when the code changes, so each error is logged and
           // FileNotFound fires Error once, not on every pass.
           if (_ErrorCode.SetValue((int)ae))
            {
               groups |= BGroup.z;

               if (player != null && player.ErrorCode == AVError.FileNotFound)
                  _Error.EnqueueFire(EventArgs.Empty);

               if (ae != AVError.Ok)
                  VLog.Error(this, string.Format("Movie Frame error: {0}", ae), VPopup.Never);
            }

            // This is the counterpart to the disable accounting: once the player reports itself
            // enabled again, its GPU memory is counted as in use.
            if (!playerEnabled && (player != null) && player.Enabled)
            {
               renderer.ResourceManager.UpdateGPUMemoryValues(resClipPlayer, false);
               playerEnabled = true;
            }

            // Without a player, FrameCount becomes 0, while FPS, Width and Height go back to -1.
            if (_FrameCount.SetValue(player != null ? player.FrameCount : 0))
               groups |= BGroup.z;
            
            if (_FPS.SetValue(player != null ? player.FrameRate : -1.0f))
               groups |= BGroup.z;
            
            if (_Width.SetValue(player != null ? player.Width : -1))
               groups |= BGroup.z;
            
            if (_Height.SetValue(player != null ? player.Height : -1))
               groups |= BGroup.z;

            if (_IsEnabled.SetValue(player != null ? player.Enabled : false))
               groups |= BGroup.z;

            // Loaded means a ready player with no seek still outstanding and none issued in this
            // pass, so Loaded fires only after the requested start frame has been reached.
            bool isLoaded = (player != null ? player.IsReady : false) && !seekPending && !seekRequested;
            // Loaded is queued only on a false-to-true change, not on every pass while the clip
            // stays loaded.
            if (_IsLoaded.SetValue(isLoaded))
            {
               groups |= BGroup.z;
               if (isLoaded)
                  _Loaded.EnqueueFire(EventArgs.Empty);
            }

            // Converts bytes to megabytes rounded to one decimal; 1572864 bytes gives 1.5, and
            // 52428800 bytes gives 50.0.
            if (_MemoryMB.SetValue(player != null ? (float)(System.Math.Round(player.Memory / 1048576.0f, 1)) : 0.0f))
               groups |= BGroup.z;

            if (player != null)
            {
               // The player's signal flags are read here; only the error flag is acted on.
               var s = player.PullSignals();

               // Trigger the error event if an error signal was raised.
               if (s.HasFlag(AVSignals.AVS_Error))
                  _Error.EnqueueFire(EventArgs.Empty);

               // This applies the disable held back by group A once the player has reached PS_Play
               // or a later state, using the same steps as group B, and then clears the flag.
               if (disablePending)
               {
                  var st = player.State;
                  if (st >= AVPlayerState.PS_Play)
                  {
                     if ((resClipPlayer != null) && (resClipPlayer.Player != null))
                     {
                        if (playerEnabled && (!_Enabled.Value))
                        {
                           renderer.ResourceManager.UpdateGPUMemoryValues(resClipPlayer, true);
                           playerEnabled = false;
                        }

                        resClipPlayer.Player.Enabled = _Enabled.Value;
                     }

                     disablePending = false;
                  }
               }

               // Let's check if the texture has been updated
               // and forget it if it has 
               if (player.CheckTextureChangeAndReset())
                  groups |= BGroup.a;
            }

            // While a seek is still outstanding, group C is invalidated again so that a later
            // validation retries it.
            if (seekPending)
               Invalidate(BGroup.C);


         }

         // Returns the input groups together with any output groups a and z raised above.
         return groups;
      }

      /// <summary>
      /// Lists the URIs this node depends on. The optimization context is handled by VModule, and
      /// an unresolved or non-serialized file gives null. A design-pool file that matches an
      /// image-sequence wildcard expands to every matching entry, and any exception falls back to
      /// the single file URI.
      /// </summary>
      Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
      {
         // Main project optimization
         if (context == VModule.OptimizationContext)
            return VModule.OptimizeUriLoader(_File);

         // Is it resolved?
         if ((_File == null) || (!_File.ShouldSerializeUri()))
            return null;

         // Special first
         try
         {
            var res = DataPoolManager.GetDataPool(_File.Value);
            if (res == DataPool.DESIGN)
            {
               var wildCard = ImageSequenceTexture.IMGSEQ.GetWildcard(_File.Value, uriManager);
               if (wildCard != null)
               {
                  var entries = uriManager.GetEntries(wildCard);

                  return entries;
               }
            }
         }
         catch { }

         return new Uri[] { _File.Value };
      }

      /// <summary>
      /// In test mode, this reports false only when File is bound, because then the value cannot be
      /// replaced. Otherwise it stores the new URI and invalidates File's groups, which rebuilds
      /// the player in group A.
      /// </summary>
      public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
      {
         if (!test)
         {
            _File.SetValue(newUri);
            this.Invalidate(_File.BGroup);
         }
         else if (_File.IsBound)
            return false;

         return true;
      }

      /// <summary>
      /// Always shows the class icon for MovieFrame, whatever the playback state.
      /// </summary>
      public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
      {
         return classIconProvider.GetClassIcon(typeof(MovieFrame));
      }

      /// <summary>
      /// File is the member opened by default for editing.
      /// </summary>
      public IMember DefaultEditMember
      {
         get
         {
            return _File;
         }
      }

      /// <summary>
      /// The player is tied to the pipe index recorded in group A, so a different index forces
      /// group A to run again.
      /// </summary>
      public void PipeIndexChanged(int? newPipeIndex)
      {
         if (newPipeIndex != lastPipeIndex)
            Invalidate(BGroup.A);
      }

      /// <summary>
      /// Only File and Frame are exposed to the solid layer.
      /// </summary>
      public void ExposeToSolidLayer()
      {
         _File.Expose(null);
         _Frame.Expose(null);
      }
   }

}

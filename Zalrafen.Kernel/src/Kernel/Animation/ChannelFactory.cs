/*
 * Creates animation channels and registers them with an animation's channel collection. The
 * value-based CreateChannel overloads check the animation, let CreateChannel2 pick a channel class
 * from the requested type and the data flag, give property channels their initial value, and then
 * add the channel under the given path. The data-item overload instead maps scene-model items onto
 * a channel tree, adding a folder node for groups and a channel node for properties and triggers.
 * IsSupported repeats CreateChannel2's type checks without building anything, so the two must
 * change together.
 */
using System;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Animation
{
    /// <summary>
    /// Factory class for creating Channels upon request. As there are so many
    /// different dynamic types of channels, this class can create all supported
    /// types and establish the settings of each generically.
    /// </summary>
    [System.ComponentModel.Localizable(false)]
    public sealed class ChannelFactory
    {
        /// <summary>
        /// Private so the class cannot be instantiated; every member is static.
        /// </summary>
        private ChannelFactory()
        {
        }

        /// <summary>
        /// Passes KeyFrameBase.NOVALUE as the initial value, so a property channel is created
        /// without an explicit starting value; everything else matches the value overload.
        /// </summary>
        public static ChannelBase CreateChannel(Animation animation, bool dataChannel, Type forType, object[] path)
        {
            return CreateChannel(KeyFrameBase.NOVALUE, animation, dataChannel, forType, path);
        }

        /// <summary>
        /// Same as the overload that takes createAssetAttr, with that flag fixed to false.
        /// </summary>
        public static ChannelBase CreateChannel(object value, Animation animation, bool dataChannel, Type forType, object[] path)
        {
            if (animation == null)
            {
                throw new ArgumentNullException("animation");
            }

            // The channel is built, and a PropertyChannel is given its value, before AddChannel
            // runs. If the type is null or unsupported, CreateChannel2 throws and nothing is added
            // to the animation.
            ChannelBase ch = CreateChannel2(animation, dataChannel, forType, false);
            if (ch is PropertyChannel)
            {
                ((PropertyChannel)ch).SetAndConvertValue(value);
            }

            animation.Channels.AddChannel(ch, path);
            return ch;
        }


        /// <summary>
        /// createAssetAttr is handed through to CreateChannel2, where only the DataChannel
        /// constructor receives it; the other channel kinds ignore it.
        /// </summary>
        public static ChannelBase CreateChannel(object value, Animation animation, bool dataChannel, Type forType, bool createAssetAttr, object[] path)
        {
            if (animation == null)
            {
                throw new ArgumentNullException("animation");
            }

            ChannelBase ch = CreateChannel2(animation, dataChannel, forType, createAssetAttr);
            if (ch is PropertyChannel)
            {
                ((PropertyChannel)ch).SetAndConvertValue(value);
            }

            animation.Channels.AddChannel(ch, path);
            return ch;
        }

        /// <summary>
        /// Returns null both for groups and for unknown item kinds; callers tell them apart by
        /// newFolder, which is set only for a Group so that children can be added beneath it.
        /// Unknown kinds add nothing to the tree or to the animation.
        /// </summary>
        public static ChannelBase CreateChannel(Zalrafen.Remoting4.SceneModel.DataItem dataItem, Animation animation,
                                                ChannelTreeNode parentTreeNode, out ChannelTreeNode newFolder)
        {
            newFolder = null;
            if (dataItem is Zalrafen.Remoting4.SceneModel.Group)
            {
                newFolder = new ChannelTreeNode(dataItem.Name, parentTreeNode);
                newFolder.SetDataItem(dataItem);
                parentTreeNode.Add(newFolder);

                return null;
            }
            else if (dataItem is Zalrafen.Remoting4.SceneModel.Property)
            {
                Type forType = ((Remoting4.SceneModel.Property)dataItem).PropertyType;

                if (forType == typeof(Uri))
                {
                    forType = typeof(Uri);
                }

                DataChannel ch = new DataChannel(animation, forType, false);
                ch.SetDataItem(dataItem);

                ChannelTreeNode dchn = new ChannelTreeNode(dataItem.Name, parentTreeNode);
                dchn.SetChannel(ch);
                parentTreeNode.Add(dchn);

                // Registered with a null path, unlike the value overloads; here the channel's
                // position is recorded through the tree node created above.
                animation.Channels.AddChannel(ch, null);

                return ch;
            }
            else if (dataItem is Zalrafen.Remoting4.SceneModel.Trigger)
            {
                DataEventChannel ch = new DataEventChannel(animation);
                ch.SetDataItem(dataItem);

                ChannelTreeNode dchn = new ChannelTreeNode(dataItem.Name, parentTreeNode);
                dchn.SetChannel(ch);
                parentTreeNode.Add(dchn);

                animation.Channels.AddChannel(ch, null);

                return ch;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The order of checks decides ties. For data channels DataChannel wins over
        /// DataEventChannel; for the others the two controller interfaces are matched exactly
        /// before SimpleChannel and then EventChannel are asked. Any type that no branch accepts
        /// falls through to the AnimationException, including a data type that neither data class
        /// supports.
        /// </summary>
        private static ChannelBase CreateChannel2(Animation animation, bool dataChannel, Type forType, bool createAssetAttr)
        {
            if (forType == null)
            {
                throw new ArgumentNullException("forType");
            }

            if (dataChannel)
            {
                if (Zalrafen.Kernel.Animation.DataChannel.IsSupportedType(forType))
                {
                    return new DataChannel(animation, forType, createAssetAttr);
                }
                else if (Zalrafen.Kernel.Animation.DataEventChannel.IsSupportedDataType(forType))
                {
                    return new DataEventChannel(animation);
                }
            }
            else
            {
                if (forType == typeof(IAnimationController))
                {
                    return new AnimationControllerChannel(animation);
                }
                else if (forType == typeof(IGraphController))
                {
                    return new GraphControllerChannel(animation);
                }
                else if (Zalrafen.Kernel.Animation.SimpleChannel.IsSupportedType(forType))
                {
                    return new SimpleChannel(animation, forType);
                }
                else if (Zalrafen.Kernel.Animation.EventChannel.IsSupportedType(forType))
                {
                    return new EventChannel(animation);
                }
            }

            throw new AnimationException(
                                    string.Format("Can not create Channel for type: {0}", forType.Name));
        }

        /// <summary>
        /// Reports whether a type is supported without creating anything. For data channels it
        /// checks DataEventChannel.IsSupportedDataType, as CreateChannel2 does.
        /// </summary>
        public static bool IsSupported(Type type, bool dataChannel)
        {
            // A null type yields false here, whereas CreateChannel2 throws ArgumentNullException
            // for it.
            if (type == null)
            {
                return false;
            }

            if (dataChannel)
            {
                if (Zalrafen.Kernel.Animation.DataChannel.IsSupportedType(type))
                {
                    return true;
                }
                else if (Zalrafen.Kernel.Animation.DataEventChannel.IsSupportedDataType(type))
                {
                    return true;
                }
            }
            else
            {
                if (type == typeof(IAnimationController))
                {
                    return true;
                }
                else if (type == typeof(IGraphController))
                {
                    return true;
                }
                else if (Zalrafen.Kernel.Animation.SimpleChannel.IsSupportedType(type))
                {
                    return true;
                }
                else if (Zalrafen.Kernel.Animation.EventChannel.IsSupportedType(type))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

/*
 * Extension methods that search a tree of template hosts depth first, checking a host itself
 * before its child Hosts in order and returning the first hit, or null. Hosts that are
 * AnimationTemplates are matched against an animation by the tag of their own animation model or
 * of any hosted animation. A state is matched by its logic's animation, and its ID is mapped
 * through the hosted animation to an index into that host's Templates.
 */
using Zalrafen.Kernel.Animation;
using Zalrafen.Remoting4.Templates;
using Zalrafen.Kernel.CModel;
using Zalrafen.Remoting4.Templates.Internal;

namespace Zalrafen.Kernel.Sys
{
    public static class SceneTemplatesExt
    {
        /// <summary>
        /// Returns the AnimationTemplates host itself, not the hosted animation, when its own
        /// model's tag or any hosted animation's tag equals anim; otherwise the children are
        /// searched in order.
        /// </summary>
        public static TemplateHost FindTemplateHost(this TemplateHost host, IAnimation anim)
        {
            AnimationTemplates a = host as AnimationTemplates;
            if (a != null)
            {
                if (a.AnimationModel.Tag == anim)
                {
                    return host;
                }

                foreach (var an in a.HostedAnimations)
                {
                    if (an.AnimationModel.Tag == anim)
                    {
                        return host;
                    }
                }
            }

            // The count check only skips the loop; a host with no children gives null either way.
            if (host.Hosts.Count > 0)
            {
                foreach (var h in host.Hosts)
                {
                    TemplateHost res = FindTemplateHost(h, anim);
                    if (res != null)
                    {
                        return res;
                    }
                }
            }

            return null;
        }

        public static TemplateHost FindTemplateHost(this TemplateHost host, IPlayable playable)
        {
            if (host.Hosts.Count > 0)
            {
                foreach (var h in host.Hosts)
                {
                    TemplateHost res = FindTemplateHost(h, playable);
                    if (res != null)
                    {
                        return res;
                    }
                }
            }

            return null;
        }

        public static Template FindTemplate(this TemplateHost host, State state)
        {
            AnimationTemplates a = host as AnimationTemplates;
            if (a != null)
            {
                foreach (var an in a.HostedAnimations)
                {
                    if (an.AnimationModel.Tag == state.Logic.Animation)
                    {
                        // The hosted animation turns the state's ID into the index used in this
                        // host's Templates. The search stops at the first hosted animation whose
                        // tag matches, so a later match in this host or in a child is never
                        // reached.
                        return a.Templates[an.GetStateID(state.StateID)];
                    }
                }
            }

            if (host.Hosts.Count > 0)
            {
                foreach (var h in host.Hosts)
                {
                    Template res = FindTemplate(h, state);
                    if (res != null)
                    {
                        return res;
                    }
                }
            }

            return null;
        }

    }
}

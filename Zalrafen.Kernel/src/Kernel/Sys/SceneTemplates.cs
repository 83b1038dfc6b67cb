using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IAnimation = Zalrafen.Kernel.Animation.IAnimation;
using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Remoting4.Templates.Internal;

namespace Zalrafen.Remoting4.Templates
{
	/// <summary>
	/// The templates of one scene, made from its scene model: the scene's own (default) template
	/// and one host of templates for each animation. The scene host's uri is
	/// template://templates/&lt;identity with '|' for '/'&gt;/, an animation host's the scene's uri
	/// and the animation's name, a state template's its host's uri and the state's name.
	/// </summary>
	public class SceneTemplates : TemplateHost
	{
		public SceneTemplates(SceneModel.SceneModel sceneModel)
			: base("/" + (sceneModel.Identity ?? "") + "/")
		{
			SceneModel = sceneModel;
			Identity = sceneModel.Identity ?? "";
			AbsoluteUri = new Uri(Template.TEMPLATE_BASE, Uri.EscapeDataString(Identity.Replace('/', '|')) + "/");
			// The scene's data is the host's default ("") model: its items are the scene's legacy externals.
			SetDataModel("", sceneModel.DataModel);

			DefaultTemplate = new Template
			{
				ID = Identity,
				AbsoluteUri = AbsoluteUri,
				Name = Identity,
				Category = sceneModel.Category,
				ChannelIds = TemplateText.ParseChannelIds(sceneModel.ChannelIds),
				Description = sceneModel.Description,
				Keywords = TemplateText.ParseKeywords(sceneModel.Keywords),
				DataModel = sceneModel.DataModel,
				Host = this,
				Tag = Identity,
			};
			Templates.Add(DefaultTemplate);

			foreach (AnimationModel am in sceneModel.Animations)
				Hosts.Add(new AnimationTemplates(this, am));
		}

		public SceneModel.SceneModel SceneModel { get; }
		/// <summary>The identity of the scene.</summary>
		public string Identity { get; }
		/// <summary>The template of the scene itself.</summary>
		public Template DefaultTemplate { get; }
	}

	/// <summary>The templates of an animation: one for each state it can be taken to.</summary>
	public class AnimationTemplates : TemplateHost
	{
		readonly AnimationReference self;
		readonly List<IAnimationReference> hosted = new List<IAnimationReference>();

		public AnimationTemplates(SceneTemplates scene, AnimationModel animationModel)
			: base(scene.Fullpath + animationModel.Name + "/")
		{
			Scene = scene;
			AnimationModel = animationModel;
			animationModel.Host = this;
			AbsoluteUri = new Uri(scene.AbsoluteUri, Uri.EscapeDataString(animationModel.Name ?? "") + "/");
			SetDataModel(animationModel.Name ?? "", animationModel.DataModel);
			self = new AnimationReference(animationModel);
			AddStates(self);
			foreach (AnimationModel sub in animationModel.Animations)
			{
				sub.Host = this;
				var r = new AnimationReference(sub);
				hosted.Add(r);
				AddStates(r);
			}
		}

		public SceneTemplates Scene { get; }
		public AnimationModel AnimationModel { get; }
		/// <summary>The animations of a group animation.</summary>
		public IList<IAnimationReference> HostedAnimations { get { return hosted; } }

		void AddStates(IAnimationReference r)
		{
			foreach (State s in r.AnimationModel.States)
			{
				if (!TemplateText.IsTemplateState(s.Type)) continue;
				Templates.Add(new Template
				{
					ID = s.ID.ToString(System.Globalization.CultureInfo.InvariantCulture),
					AbsoluteUri = new Uri(AbsoluteUri, Uri.EscapeDataString(s.Name ?? "")),
					Name = r.Name + "*" + s.Name,
					Category = s.Category,
					ChannelIds = TemplateText.ParseChannelIds(s.ChannelIds),
					Description = s.Description,
					Keywords = TemplateText.ParseKeywords(s.Keywords),
					DataModel = s.DataModel ?? r.AnimationModel.DataModel,
					Host = this,
					Tag = s,
				});
			}
		}

		/// <summary>The animation named <paramref name="name"/>: "" or the host's name is the host's own.</summary>
		public bool TryGetAnimation(string name, out IAnimationReference animation)
		{
			if (string.IsNullOrEmpty(name) || name == self.Name) { animation = self; return true; }
			animation = hosted.FirstOrDefault(a => a.Name == name);
			return animation != null;
		}

		/// <summary>The animation and state of the template <paramref name="templateID"/>.</summary>
		public bool TryGetState(string templateID, out IAnimationReference animation, out State state)
		{
			int id;
			if (int.TryParse(templateID, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id))
				return TryGetState(id, out animation, out state);
			animation = null;
			state = null;
			return false;
		}

		/// <summary>The animation holding the state <paramref name="stateID"/>, and the state.</summary>
		public bool TryGetState(int stateID, out IAnimationReference animation, out State state)
		{
			foreach (IAnimationReference a in new IAnimationReference[] { self }.Concat(hosted))
			{
				state = a.AnimationModel.States.FirstOrDefault(s => s.ID == stateID);
				if (state != null) { animation = a; return true; }
			}
			animation = null;
			state = null;
			return false;
		}

		/// <summary>Where the animation is now, as its animation reports it.</summary>
		internal HostStatus CurrentStatus
		{
			get
			{
				var anim = AnimationModel.Tag as IAnimation;
				return anim != null ? anim.PlayActionStatus : HostStatus.UNKNOWN;
			}
		}
	}

	/// <summary>The status of every host of a project at one moment.</summary>
	public class HostStatusTree
	{
		readonly Dictionary<TemplateHost, HostStatus> status = new Dictionary<TemplateHost, HostStatus>();

		internal HostStatusTree(TemplateHost root)
		{
			Add(root);
		}

		void Add(TemplateHost host)
		{
			var at = host as AnimationTemplates;
			status[host] = at != null ? at.CurrentStatus : host.Status;
			foreach (TemplateHost h in host.Hosts) Add(h);
		}

		public HostStatus this[TemplateHost host]
		{
			get { HostStatus s; return host != null && status.TryGetValue(host, out s) ? s : HostStatus.UNKNOWN; }
		}

		/// <summary>Forgets where the animations are: the next take jumps to its state.</summary>
		public void InvalidateAnimationHosts()
		{
			foreach (TemplateHost h in status.Keys.ToArray())
				if (h is AnimationTemplates) status[h] = HostStatus.UNKNOWN;
		}
	}

	/// <summary>
	/// The templates of a project: the scenes added to it, and the stacks of actions that take a
	/// port to a template or away from it.
	/// </summary>
	public class ProjectTemplates : TemplateHost
	{
		public ProjectTemplates() : base("/")
		{
			AbsoluteUri = Template.TEMPLATE_BASE;
		}

		public void AddScene(SceneTemplates scene)
		{
			if (scene != null && !Hosts.Contains(scene)) Hosts.Add(scene);
		}

		public void RemoveScene(SceneTemplates scene)
		{
			Hosts.Remove(scene);
		}

		public HostStatusTree GetStatusSnapshot()
		{
			return new HostStatusTree(this);
		}

		static SceneTemplates SceneOf(TemplateHost host)
		{
			var at = host as AnimationTemplates;
			return at != null ? at.Scene : host as SceneTemplates;
		}

		static bool IsLoaded(HostStatusTree status, SceneTemplates scene)
		{
			HostStatus s = status[scene];
			return s.IsState && s.StateType == State.StateType.Loaded;
		}

		/// <summary>
		/// The actions that show <paramref name="data"/>'s template on the port: the scene is loaded
		/// and initialized unless the port shows it already, then its animation is played (or, when
		/// animations are off or its state is not known, jumped) to the template's state.
		/// </summary>
		public ActionStack CreateActivationActionStack(HostStatusTree status, TransitionOptions options, TemplateData data)
		{
			var stack = new ActionStack();
			Template t = data != null ? data.Template : null;
			SceneTemplates scene = t != null ? SceneOf(t.Host) : null;
			if (scene == null)
			{
				stack.Add(new ActionError("No template to activate"));
				return stack;
			}

			var at = t.Host as AnimationTemplates;
			TemplateData sceneData = at == null ? data : null;
			if (!IsLoaded(status, scene))
			{
				stack.Add(new LoadSceneAction(scene.Identity, sceneData));
				stack.Add(new SceneInitAction(sceneData, true));
			}
			else
			{
				stack.Add(new SceneInitAction(sceneData, false));
				stack.Add(new UseSceneAction());
			}

			if (at == null)
			{
				stack.AddTake(t.Name, 0);
				return stack;
			}

			IAnimationReference anim;
			State state;
			if (!at.TryGetState(t.ID, out anim, out state))
			{
				stack.Add(new ActionError("No state for template " + t.Name));
				return stack;
			}
			AddMoveTo(stack, status[at], anim, state.ID, t.Name, options, data, options.HasFlag(TransitionOptions.JumpIn));
			return stack;
		}

		/// <summary>
		/// The actions that take the template (or the host) at <paramref name="templateOrHost"/> off
		/// the port: its animation is played to an end state; a scene, or an animation without an
		/// end state, is cleared from the port. Without a uri the port is cleared.
		/// </summary>
		public ActionStack CreateDeactivationActionStack(HostStatusTree status, TransitionOptions options, Uri templateOrHost)
		{
			var stack = new ActionStack();
			TemplateHost host = null;
			if (templateOrHost != null)
			{
				Template t;
				host = Templates.TryGetValue(templateOrHost, true, true, out t) ? t.Host : Hosts[templateOrHost, true];
			}

			var at = host as AnimationTemplates;
			if (at != null)
			{
				State end = at.AnimationModel.States.FirstOrDefault(s => s.Type == State.StateType.EndDefault)
					?? at.AnimationModel.States.FirstOrDefault(s => s.Type == State.StateType.End);
				IAnimationReference anim;
				at.TryGetAnimation("", out anim);
				if (end != null)
				{
					AddMoveTo(stack, status[at], anim, end.ID, at.AnimationModel.Name, options, null, options.HasFlag(TransitionOptions.JumpOut));
					if (options.HasFlag(TransitionOptions.Release) || options.HasFlag(TransitionOptions.ReleaseOnEmpty))
						stack.Add(new ClearAction());
					return stack;
				}
			}
			stack.AddTake(host != null ? host.Fullpath : "Clear", 0);
			stack.Add(new ClearAction());
			return stack;
		}

		static void AddMoveTo(ActionStack stack, HostStatus current, IAnimationReference anim, int stateID, string name,
			TransitionOptions options, TemplateData data, bool jump)
		{
			List<int> route = null;
			if (!jump && !options.HasFlag(TransitionOptions.DisableAnimations) && !options.HasFlag(TransitionOptions.IgnoreCurrentState) && current.IsState)
				route = new Routing(anim.AnimationModel).CalculateShortestRoute(current.State, stateID);

			if (route == null || route.Count == 0)
			{
				stack.AddTake(name, 0);
				stack.Add(new JumpAction(anim, stateID, data));
				return;
			}

			bool single = options.HasFlag(TransitionOptions.SingleTake);
			for (int i = 0; i < route.Count; i++)
			{
				int c = route[i];
				Connection con = anim.AnimationModel.Connections.FirstOrDefault(x => x.ID == Math.Abs(c));
				float duration = con != null ? (float)con.Duration : 0f;
				int to = con == null ? stateID : c > 0 ? con.To : con.From;
				if (i == 0 || !single) stack.AddTake(name, duration);
				stack.Add(new PlayAction(anim, c, con != null ? duration : null, data));
				stack.Add(new WaitAction(anim, to));
			}
		}
	}

	static class TemplateText
	{
		/// <summary>"1,3" gives {1, 3}; null or empty gives null.</summary>
		internal static int[] ParseChannelIds(string ids)
		{
			if (string.IsNullOrWhiteSpace(ids)) return null;
			var r = new List<int>();
			foreach (string p in ids.Split(','))
			{
				int i;
				if (int.TryParse(p.Trim(), out i)) r.Add(i);
			}
			return r.ToArray();
		}

		/// <summary>Comma separated keywords, a quoted one may hold ',' and doubled '"' (see Template.KeywordsToCSV).</summary>
		internal static ReadOnlyCollection<string> ParseKeywords(string csv)
		{
			var list = new List<string>();
			if (!string.IsNullOrEmpty(csv))
			{
				var cur = new System.Text.StringBuilder();
				bool quoted = false;
				for (int i = 0; i < csv.Length; i++)
				{
					char ch = csv[i];
					if (quoted)
					{
						if (ch == '"' && i + 1 < csv.Length && csv[i + 1] == '"') { cur.Append('"'); i++; }
						else if (ch == '"') quoted = false;
						else cur.Append(ch);
					}
					else if (ch == '"') quoted = true;
					else if (ch == ',') { list.Add(cur.ToString()); cur.Clear(); }
					else cur.Append(ch);
				}
				list.Add(cur.ToString());
			}
			return new ReadOnlyCollection<string>(list);
		}

		/// <summary>The states a template takes an animation to (no begin, end or loading states).</summary>
		internal static bool IsTemplateState(State.StateType type)
		{
			switch (type)
			{
				case State.StateType.Presented:
				case State.StateType.PresentedDefault:
				case State.StateType.PresentedIntermediate:
				case State.StateType.Intermediate:
				case State.StateType.SwitchState:
				case State.StateType.Normal:
					return true;
				default:
					return false;
			}
		}
	}
}

namespace Zalrafen.Remoting4.Templates.Internal
{
	/// <summary>An animation of a template host, by its model (whose Tag is the kernel's IAnimation).</summary>
	public interface IAnimationReference
	{
		string Name { get; }
		AnimationModel AnimationModel { get; }
		/// <summary>The position in its host's Templates of the template of this animation's state <paramref name="stateID"/>; -1 if none.</summary>
		int GetStateID(int stateID);
	}

	internal class AnimationReference : IAnimationReference
	{
		public AnimationReference(AnimationModel model) { AnimationModel = model; }
		public string Name { get { return AnimationModel.Name ?? ""; } }
		public AnimationModel AnimationModel { get; }
		public int GetStateID(int stateID)
		{
			State state = AnimationModel.States.FirstOrDefault(s => s.ID == stateID);
			return state == null ? -1 : AnimationModel.Host.Templates.FindIndex(t => t.Tag == state);
		}
		public override string ToString() { return Name; }
	}

	/// <summary>One step of taking a port to a template.</summary>
	public abstract class ActionBase
	{
	}

	public class ActionError : ActionBase
	{
		public ActionError(string message) { Message = message; }
		public string Message { get; }
		public override string ToString() { return Message; }
	}

	public class ActionWarning : ActionBase
	{
		public ActionWarning(string message) { Message = message; }
		public string Message { get; }
		public override string ToString() { return Message; }
	}

	/// <summary>Loads the scene <see cref="SceneIdentity"/> (or takes an idle loaded copy) and fills in Data.</summary>
	public class LoadSceneAction : ActionBase
	{
		public LoadSceneAction(string sceneIdentity, TemplateData data) { SceneIdentity = sceneIdentity; Data = data; }
		public string SceneIdentity { get; }
		public TemplateData Data { get; }
		public bool DidCompleteLoading { get; set; }
		public override string ToString() { return "Load " + SceneIdentity; }
	}

	/// <summary>Puts the loaded scene on the port (releasing the one shown before with Release), or fills Data into the shown one.</summary>
	public class SceneInitAction : ActionBase
	{
		public SceneInitAction(TemplateData data, bool release) { Data = data; Release = release; }
		public TemplateData Data { get; }
		public bool Release { get; }
		public override string ToString() { return "Init scene"; }
	}

	/// <summary>Keeps the scene the port shows in use.</summary>
	public class UseSceneAction : ActionBase
	{
		public override string ToString() { return "Use scene"; }
	}

	/// <summary>Takes the scene off the port.</summary>
	public class ClearAction : ActionBase
	{
		public override string ToString() { return "Clear"; }
	}

	/// <summary>Waits for the take <see cref="TakeInfoIndex"/> (one step of the TakeInfo).</summary>
	public class TakeAction : ActionBase
	{
		public TakeAction(int takeInfoIndex) { TakeInfoIndex = takeInfoIndex; }
		public int TakeInfoIndex { get; }
		public override string ToString() { return "Take " + TakeInfoIndex; }
	}

	public class JumpAction : ActionBase
	{
		public JumpAction(IAnimationReference animationRef, int stateID, TemplateData data) { AnimationRef = animationRef; StateID = stateID; Data = data; }
		public IAnimationReference AnimationRef { get; }
		public int StateID { get; }
		public TemplateData Data { get; }
		public override string ToString() { return string.Format("Jump {0} to state {1}", AnimationRef, StateID); }
	}

	/// <summary>Plays a connection (negative: backward) in Duration seconds.</summary>
	public class PlayAction : ActionBase
	{
		public PlayAction(IAnimationReference animationRef, int connection, float? duration, TemplateData data) { AnimationRef = animationRef; Connection = connection; Duration = duration; Data = data; }
		public IAnimationReference AnimationRef { get; }
		public int Connection { get; }
		public float? Duration { get; }
		public TemplateData Data { get; }
		public override string ToString() { return string.Format("Play {0} connection {1}", AnimationRef, Connection); }
	}

	/// <summary>Waits until the animation rests on the state.</summary>
	public class WaitAction : ActionBase
	{
		public WaitAction(IAnimationReference animationRef, int stateID) { AnimationRef = animationRef; StateID = stateID; }
		public IAnimationReference AnimationRef { get; }
		public int StateID { get; }
		public override string ToString() { return string.Format("Wait {0} for state {1}", AnimationRef, StateID); }
	}

	public class DelayAction : ActionBase
	{
		public DelayAction(float seconds) { Seconds = seconds; }
		public float Seconds { get; }
		public override string ToString() { return "Delay " + Seconds; }
	}

	/// <summary>The actions of a take, in order; TakeActions split them into the steps of the TakeInfo.</summary>
	public class ActionStack : List<ActionBase>
	{
		readonly List<TakeDetails> takes = new List<TakeDetails>();

		/// <summary>Adds a take step: the actions after it wait for its take.</summary>
		public void AddTake(string message, float duration)
		{
			Add(new TakeAction(takes.Count));
			takes.Add(new TakeDetails(message, duration));
		}

		/// <summary>The record of the take: its steps, and the errors found while building the stack.</summary>
		public TakeInfo GetTakeInfo(bool deactivation, Guid takeID)
		{
			var info = new TakeInfo(takeID);
			foreach (TakeDetails t in takes)
				info.Add(deactivation ? new TakeDetails("Out: " + t.Message, t.Duration, t.IsError) : t);
			foreach (ActionBase a in this)
				if (a is ActionError) info.Add(new TakeDetails(a.ToString(), 0, true));
			return info;
		}
	}

	/// <summary>
	/// The states and plays of an action stack laid out in time (plays one after the other), so a
	/// position in the take can be shown without running it.
	/// </summary>
	public class ScrubStateTable<T> where T : class
	{
		struct Entry
		{
			public T Animation;
			public float Start, Duration;
			public int State, Connection;
			public TemplateData Data;
		}

		readonly List<Entry> entries = new List<Entry>();

		public ScrubStateTable(ActionStack stack, Func<IAnimationReference, T> resolve)
		{
			float time = 0;
			foreach (ActionBase a in stack)
			{
				var j = a as JumpAction;
				var p = a as PlayAction;
				if (j != null)
					entries.Add(new Entry { Animation = resolve(j.AnimationRef), Start = time, Duration = 0, State = j.StateID, Data = j.Data });
				else if (p != null)
				{
					float d = p.Duration ?? 10f;
					entries.Add(new Entry { Animation = resolve(p.AnimationRef), Start = time, Duration = d, Connection = p.Connection, Data = p.Data });
					time += d;
				}
			}
		}

		/// <summary>Shows the take at <paramref name="position"/> seconds: the last jump before it, and the play it falls in.</summary>
		public void Scrub(float position, Action<T, int, TemplateData> jump, Action<T, int, double, TemplateData> scrub)
		{
			foreach (Entry e in entries)
			{
				if (e.Start > position) break;
				if (e.Duration <= 0) jump(e.Animation, e.State, e.Data);
				else scrub(e.Animation, e.Connection, Math.Min(1.0, (position - e.Start) / e.Duration), e.Data);
			}
		}
	}
}

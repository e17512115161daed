// Stand-in for the Cradle story plug-in, written from its callers, not Cradle's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Cradle
{
	public enum StoryState
	{
		Idle,
		Playing
	}

	/// <summary>
	/// Plays a story of passages. A subclass adds its passages with AddPassage; Begin enters
	/// StartPassage and DoLink follows a link of the current passage.
	/// </summary>
	public class Story : MonoBehaviour
	{
		public string StartPassage;

		public event Action<StoryPassage> OnPassageEnter;

		public StoryState State { get; private set; }
		public StoryPassage CurrentPassage { get; private set; }
		public List<StoryPassage> PassageHistory { get; } = new List<StoryPassage>();

		public string CurrentPassageName
		{
			get { return CurrentPassage != null ? CurrentPassage.Name : null; }
		}

		public string[] Tags
		{
			get { return CurrentPassage != null ? CurrentPassage.Tags : new string[0]; }
		}

		private readonly Dictionary<string, StoryPassage> _passages = new Dictionary<string, StoryPassage>();
		// Passages linked to while another is being entered; they are entered after it.
		private readonly Queue<StoryPassage> _toEnter = new Queue<StoryPassage>();

		/// <summary>
		/// Adds a passage. Links map a link's name to the name of the passage it leads to.
		/// </summary>
		protected void AddPassage(string name, string[] tags = null, Action body = null, Dictionary<string, string> links = null)
		{
			_passages[name] = new StoryPassage(name, tags, body, links);
		}

		public void Begin()
		{
			Enter(StartPassage);
		}

		public bool HasLink(string linkName)
		{
			return CurrentPassage != null && CurrentPassage.Links.ContainsKey(linkName);
		}

		public void DoLink(string linkName)
		{
			if (!HasLink(linkName))
			{
				Debug.LogErrorFormat("Passage '{0}' has no link '{1}'", CurrentPassageName, linkName);
				return;
			}

			Enter(CurrentPassage.Links[linkName]);
		}

		private void Enter(string passageName)
		{
			StoryPassage passage;
			if (passageName == null || !_passages.TryGetValue(passageName, out passage))
			{
				Debug.LogErrorFormat("Story has no passage '{0}'", passageName);
				return;
			}

			_toEnter.Enqueue(passage);
			if (State != StoryState.Idle)
			{
				return;
			}

			try
			{
				while (_toEnter.Count > 0)
				{
					var next = _toEnter.Dequeue();
					State = StoryState.Playing;
					if (CurrentPassage != null)
					{
						RunCues(CurrentPassage.Name, "Exit");
					}

					CurrentPassage = next;
					PassageHistory.Add(next);
					if (OnPassageEnter != null)
					{
						OnPassageEnter(next);
					}

					if (next.Body != null)
					{
						next.Body();
					}

					RunCues(next.Name, "Enter");
				}
			}
			finally
			{
				_toEnter.Clear();
				State = StoryState.Idle;
			}
		}

		// Calls the methods marked [StoryCue(passage, cue)] on the components of this GameObject;
		// one that returns IEnumerator runs as a coroutine of its component.
		private void RunCues(string passageName, string cue)
		{
			foreach (var component in gameObject.GetComponents<MonoBehaviour>())
			{
				var methods = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				foreach (var method in methods)
				{
					foreach (StoryCueAttribute attribute in method.GetCustomAttributes(typeof(StoryCueAttribute), true))
					{
						if (attribute.PassageName != passageName || attribute.Cue != cue)
						{
							continue;
						}

						if (method.ReturnType == typeof(IEnumerator))
						{
							component.StartCoroutine(((Func<IEnumerator>)Delegate.CreateDelegate(typeof(Func<IEnumerator>), component, method))());
						}
						else
						{
							((Action)Delegate.CreateDelegate(typeof(Action), component, method))();
						}
					}
				}
			}
		}
	}
}

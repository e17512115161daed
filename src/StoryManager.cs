/*
 * Turns Cradle story passages into timed sequences of game actions. Macros in the story text
 * enqueue StoryEvent objects. On each passage entry, StoryManager starts a coroutine that dequeues
 * them, waits on each event's delay or on the end times of events already played, and calls Play,
 * which stores an end time from the duration Execute returns. The coroutine then starts a car wave
 * or follows a "skip" or "continue" link. Checkpoint and savepoint passage names are kept in
 * PlayerPrefs and choose where BeginStory starts. StoryCue methods add per-passage behaviour that
 * follows links when cars are hit, passed or destroyed.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cradle;

/// <summary>
/// With ShouldWait set, an event waits until every event already played in the sequence has ended,
/// plus Delay. Without it, the event waits only Delay seconds after being dequeued.
/// </summary>
public class StoryEvent
{
	public bool ShouldWait;
	public float Delay;
	public float EndTime;

	public void Play()
	{
		// EndTime is the current time plus the duration from Execute; the base Execute returns 0,
		// so such an event ends at once.
		EndTime = Time.time + Execute();
	}

	public virtual void Stop()
	{
	}

	protected virtual float Execute()
	{
		return 0;
	}
}

public class DialogEvent : StoryEvent
{
	public string ClipName;
	
	private AudioSource _dialogChannel;
	
	protected override float Execute()
	{
		// A null ClipName skips the load. A missing clip is logged and gives a duration of 0, so
		// no later event waits on it.
		var clip = ClipName != null ? Resources.Load<AudioClip>("sounds/dialog/" + ClipName) : null;
		if (clip == null)
		{
			Debug.LogErrorFormat("Dialog line '{0}' not found", ClipName);
			return 0;
		}
		
		// The channel is kept so that Stop can cut this line when dialog is skipped.
		_dialogChannel = Game.current.StoryManager.DialogChannelPool.AcquireChannel(clip, Game.current.StoryManager.DialogMixerGroup);
		_dialogChannel.Play();
		return clip.length;
	}
	
	public override void Stop()
	{
		if (_dialogChannel != null)
		{
			_dialogChannel.Stop();
		}
	}
}

public class ZoneEnterEvent : StoryEvent
{
	public string Zone;

	protected override float Execute()
	{
		// The value Game returns for the zone change becomes this event's duration.
		return Game.current.ZoneEnter(Zone);
	}
}

public class ZoneContinueEvent : StoryEvent
{
	public string Zone;

	protected override float Execute()
	{
		return Game.current.ZoneContinue(Zone);
	}
}

public class ZoneExitEvent : StoryEvent
{
	protected override float Execute()
	{
		return Game.current.ZoneExit();
	}
}

public class WaitEvent : StoryEvent
{
	/// <summary>
	/// Inside this class the name Time refers to this field and not to UnityEngine.Time.
	/// </summary>
	public float Time;
	
	protected override float Execute()
	{
		return Time;
	}
}

public class SoundSetEvent : StoryEvent
{
	public string SoundSet;
	
	protected override float Execute()
	{
		// The sound set switch takes no time, so waiting events are not held by it.
		Player.current.SwitchSoundset(SoundSet, true, true);
		return 0; 
	}
}

/// <summary>
/// Each RuntimeMacro converts the story's double arguments to float and enqueues one event on the
/// manager's queue. Delay defaults to 0 and ShouldWait defaults to true.
/// </summary>
public class StoryMacros : RuntimeMacros
{
	private StoryManager _manager;
	public StoryManager StoryManager
	{
		get
		{
			// The manager is looked up on the story's object on first use and then cached.
			if (_manager == null)
			{
				_manager = Story.GetComponent<StoryManager>();
			}
			
			return _manager;
		}
	}
			
	[RuntimeMacro]
	public void Dialog(string clipName, double delay = 0, bool wait = true)
	{
		StoryManager.StoryEvents.Enqueue(new DialogEvent()
			{ClipName = clipName, Delay = (float)delay, ShouldWait = wait});
	}
	
	[RuntimeMacro]
	public void Wait(double time = 0)
	{
		// Wait always waits for events already played to end, then adds its own Time as the
		// duration that later waiting events wait on.
		StoryManager.StoryEvents.Enqueue(new WaitEvent() { Time=(float)time, ShouldWait = true });
	}
	
	[RuntimeMacro]
	public void ZoneEnter(string zone, double delay = 0, bool wait = true)
	{
		StoryManager.StoryEvents.Enqueue(new ZoneEnterEvent() { Zone=zone, Delay = (float)delay, ShouldWait = wait});
	}
	
	[RuntimeMacro]
	public void ZoneContinue(string zone, double delay = 0, bool wait = true)
	{
		StoryManager.StoryEvents.Enqueue(new ZoneContinueEvent() { Zone=zone, Delay = (float)delay, ShouldWait = wait });		
	}
	
	[RuntimeMacro]
	public void ZoneExit(double delay = 0, bool wait = true)
	{
		StoryManager.StoryEvents.Enqueue(new ZoneExitEvent() { Delay = (float)delay, ShouldWait = wait });			
	}
	
	[RuntimeMacro]
	public void SoundSet(string name, double delay = 0, bool wait = true)
	{
		StoryManager.StoryEvents.Enqueue(new SoundSetEvent()
			{SoundSet=name, Delay = (float)delay, ShouldWait = wait});
	}
}

public class StoryManager : MonoBehaviour
{
	public float SkipDelay = 1.0f;
	public AudioChannelPool DialogChannelPool;
	public AudioMixerGroup DialogMixerGroup;
	public StoryContinueType ContinueType;
	
	/// <summary>
	/// The queue is filled by StoryMacros, drained by EventSequence, and cleared when a new passage
	/// interrupts a sequence and again when a sequence finishes.
	/// </summary>
	public Queue<StoryEvent> StoryEvents = new Queue<StoryEvent>();
	
	public Car[] TutorialCarPrefabs;
	public Car IcecreamTutorialCar;
	public Car TownPedestrianPrefab;

	public Car GpsPrefab;
	public AudioClipStereo GpsClip;

	public AudioSource SeaSinkingAmbient;
	public int SeaHorsesTotal;
	public float SeaSinkingTime = 83f;
	public float SeaSunkFadeOutTime = 5f;
	public float EndingFadeoutDelay = 12f;
	
	public SeaZone SeaZone;
	
	public float SavepointStartDelay = 3.0f;
	public float CheckpointStartDelay = 2.0f;
	
	public BlindDriveStory Story { get; private set; }
    public int SeaHorsesCollected { get; set; }
    public string LevelSelectPassage { get; set; }
    private bool _skipDialog;
	private Coroutine _eventSequence;
	
	/// <summary>
	/// These are the events played in the running sequence; their largest EndTime gates every
	/// ShouldWait event.
	/// </summary>
	private List<StoryEvent> _eventsPlayed = new List<StoryEvent>();

	private const string Pref_StoryCheckpoint = "story-checkpoint";
	private const string Pref_StorySavepoint = "story-savepoint";

	private void Awake()
	{
		Story = GetComponent<BlindDriveStory>();
		Story.OnPassageEnter += Story_OnPassageEnter;
	}

	private void Start()
	{			
		Game.current.OnWaveEnded += WaveEnded;
	}
	
	private void OnDestroy()
	{		
		if (Game.current != null)
		{
			Game.current.OnWaveEnded -= WaveEnded;
		}
	}

	public void BeginStory()
	{
		// Checkpoint and Savepoint resume only when a stored key exists; otherwise Begin runs from
		// the story's existing start passage. Intro deletes both stored keys.
		if (ContinueType == StoryContinueType.Checkpoint && HasContinuePoint(StoryContinueType.Checkpoint))
		{
			Story.StartPassage = PlayerPrefs.GetString(Pref_StoryCheckpoint);
		}
		else if (ContinueType == StoryContinueType.Savepoint && HasContinuePoint(StoryContinueType.Savepoint))
		{
			Story.StartPassage = PlayerPrefs.GetString(Pref_StorySavepoint);
		}
		else if (ContinueType == StoryContinueType.LevelSelect)
		{
			Story.StartPassage = LevelSelectPassage;
		}
		else if (ContinueType == StoryContinueType.Intro)
		{
			PlayerPrefs.DeleteKey(Pref_StoryCheckpoint);
			PlayerPrefs.DeleteKey(Pref_StorySavepoint);
		}
		
		Story.Begin();
	}

	public static bool HasContinuePoint(StoryContinueType continueType)
	{
		// This is true only for Checkpoint or Savepoint with its key present; every other type
		// gives false.
		return (continueType == StoryContinueType.Checkpoint && PlayerPrefs.HasKey(Pref_StoryCheckpoint)) ||
			(continueType == StoryContinueType.Savepoint && PlayerPrefs.HasKey(Pref_StorySavepoint));
	}

	private void Story_OnPassageEnter(StoryPassage passage)
	{
    	if (!enabled) return;

		Debug.Log(passage.Name);
		
		var checkpoint = passage.Tags.Contains("checkpoint");
		var savepoint = passage.Tags.Contains("savepoint");
		
		// Progress is stored only when an App instance exists.
		if (App.current != null)
		{
			if (checkpoint)
			{
				PlayerPrefs.SetString(Pref_StoryCheckpoint, passage.Name);
				PlayerPrefs.Save();
			}

			if (savepoint)
			{
				// A savepoint also tells the App about the checkpoint before the name is stored.
				App.current.DashboardCheckpoint();
				PlayerPrefs.SetString(Pref_StorySavepoint, passage.Name);
				PlayerPrefs.Save();
			}
		}

		// Entering a new passage cancels the previous sequence and drops the events it had not
		// reached; events it had already played keep their EndTimes in _eventsPlayed until the new
		// sequence clears them.
		if (_eventSequence != null)
		{
			StopCoroutine(_eventSequence);
			StoryEvents.Clear();
		}

		bool allowDialogSkip = true;
		_eventSequence = StartCoroutine(EventSequence(allowDialogSkip));
	}
	
	private IEnumerator EventSequence(bool allowDialogSkip)
	{		
		// This takes the first tag with the "soundset:" prefix, minus the prefix; with no such tag
		// the result is null.
		var soundset = Story.Tags
			.Where(tag => tag.StartsWith("soundset:"))
			.Select(tag => tag.Substring("soundset:".Length))
			.FirstOrDefault();
		
		// A null soundset also differs from "idle", so a passage without the tag still leaves the
		// Idle state.
		if (soundset != "idle" && Game.current.GameState == GameState.Idle)
		{
			Game.current.CutsceneExit();
		}
		
		if (soundset != null)
		{
			// The switch happens when no set is active or when the default set's name differs from
			// the tag.
			if (Player.current.CurrentSoundSet == null || Player.current.DefaultSoundSet.Name != soundset)
			{
                Player.current.SwitchSoundset(soundset, true, true);
			}
		}
		
		var zone = Story.Tags
			.Where(tag => tag.StartsWith("zone:"))
			.Select(tag => tag.Substring("zone:".Length))
			.FirstOrDefault();
		
		if (zone != null)
		{
			Game.current.ZoneContinue(zone);
		}
		
		// The start delay applies only to the first passage in the history. Resuming from a
		// savepoint waits SavepointStartDelay (3 s by default), and a checkpoint waits
		// CheckpointStartDelay (2 s).
		float delay = Story.PassageHistory.Count > 1 ? 0f :
			ContinueType == StoryContinueType.Savepoint ? SavepointStartDelay :
			ContinueType == StoryContinueType.Checkpoint ? CheckpointStartDelay : 0f;
		// Either way, the coroutine yields at least one frame before reading the queue.
		if (delay > 0) yield return new WaitForSeconds(delay);
		else yield return null;

		// The loop body ends in break, so it runs once.
		while (true)
		{
			_skipDialog = false;
			_eventsPlayed.Clear();
			
			bool skipNotified = false;
			
			while (StoryEvents.Count > 0)
			{
				var ev = StoryEvents.Dequeue();
				// After a skip, any dialog still queued is dropped without playing.
				if (ev is DialogEvent && _skipDialog) continue;

				if (ev.ShouldWait)
				{
					// For example, if played events end at 10 s and 12 s and Delay is 1, this
					// event plays at 13 s. A dialog event stops waiting as soon as a skip arrives.
					while (_eventsPlayed.Count > 0 && _eventsPlayed.Max(played => played.EndTime) + ev.Delay > Time.time && !(ev is DialogEvent && _skipDialog))
					{
						yield return null;
					}
				}
				else if (ev.Delay > 0)
				{
					// A non-waiting event counts its Delay from when it is dequeued, so it can
					// overlap events still playing.
					var delayTime = Time.time + ev.Delay;
					while (Time.time < delayTime && !(ev is DialogEvent && _skipDialog))
					{
						yield return null;
					}
				}
				
				if (ev is DialogEvent)
				{
					// A skip may have arrived during the wait above.
					if (_skipDialog) continue;
					
					// The skip prompt is shown once per sequence, just before the first dialog
					// event plays.
					if (!skipNotified && allowDialogSkip)
					{
						if (App.current != null)
						{
							App.current.DialogSkipShow();
						}
						
						skipNotified = true;
					}
				}
				
                ev.Play();
				_eventsPlayed.Add(ev);
			}
			
			// The last events end before the skip prompt hides and a link or wave follows.
			while (_eventsPlayed.Count > 0 && _eventsPlayed.Max(played => played.EndTime) > Time.time)
			{
				yield return null;
			}
			
			if (skipNotified)
			{
				if (App.current != null)
				{
					App.current.DialogSkipHide();
				}
				
				if (_skipDialog)
				{
					// After a skip, SkipDelay seconds pass before moving on.
					yield return new WaitForSeconds(SkipDelay);
				}
			}
			
			// This drops any events queued while the last ones were ending.
			StoryEvents.Clear();
			
			// A "cars" passage starts a wave named after it. When the wave ends, WaveEnded follows
			// the "progress" link.
			var carMode = Story.Tags.Contains("cars");
			
			if (carMode)
			{
				Game.current.PauseCars = false;
				Game.current.WaveStart(Story.CurrentPassageName);
			}
			else
			{
				Game.current.PauseCars = true;
				
				// After a skip, the "skip" link is preferred when present, and the flag is reset
				// before following it.
				if (_skipDialog && Story.HasLink("skip"))
				{
					_skipDialog = false;
					Story.DoLink("skip");
				}
				else if (Story.HasLink("continue"))
				{
					Story.DoLink("continue");
				}
			}
			break;
		}
	}

	private void WaveEnded()
	{
		Game.current.PauseCars = true;
		
		// The link is followed only when the story is idle and the passage has a "progress" link.
		if (Story.State == StoryState.Idle && Story.HasLink("progress"))
		{
			Story.DoLink("progress");
		}
	}

	/// <summary>
	/// Removing the played dialog events drops their EndTimes from the wait checks, so the sequence
	/// moves on at once. Non-dialog events keep their end times.
	/// </summary>
	public void SkipDialog()
	{
		_skipDialog = true;

		_eventsPlayed.RemoveAll(ev =>
		{
			if (ev is DialogEvent)
			{
				ev.Stop();
				return true;
			}
			
			return false;
		});
		
		if (App.current != null)
		{
			App.current.DialogSkipHide();
		}
	}

	[StoryCue("tutorial1", "Enter")]
	[StoryCue("tutorial2", "Enter")]
	[StoryCue("tutorial3", "Enter")]
	private void TutorialCar()
	{
		// The side comes from the first "tutorial-car:" tag, trimmed and parsed as a Side without
		// regard to case. First throws InvalidOperationException when no such tag exists.
		var tutorialCarSide = (Side)Enum.Parse(typeof(Side), Story.Tags.Where(tag => tag.StartsWith("tutorial-car:"))
			.Select(s => s.Substring("tutorial-car:".Length).Trim()).First(), true);
		
		// The approach time is fixed at 5 seconds at both ends of its range.
		Game.current.CarApproachTime = new Vector2(5f, 5f);
		
		var car = Game.current.GenerateCar(TutorialCarPrefabs, tutorialCarSide);

		if (App.current != null)
		{
			App.current.TutorialShow(tutorialCarSide);
		}

		car.OnAfterHit += c =>
		{
			// Hidden before the link, whose passage may show the hint for its own car.
			if (App.current != null)
			{
				App.current.TutorialHide();
			}
			
			// A hit while crashing or already crashed follows "crash"; any other hit follows
			// "fail".
			if (Game.current.GameState.In(GameState.Crashing, GameState.Crashed))
			{
				// Player is causing a pile up.
				Story.DoLink("crash");
			}
			else
			{
				Story.DoLink("fail");
			}
		};
		
		car.OnAfterPass += c =>
		{
			if (App.current != null)
			{
				App.current.TutorialHide();
			}

			Story.DoLink("succeed");
		};
	}
	
	[StoryCue("tutorial-end", "Enter")]
	private void TutorialEnd()
	{
		// Let players fail after passing the tutorial
		Game.current.Hits = 0;
	}
	
	[StoryCue("icecream", "Enter")]
	private void IcecreamEnter()
	{
		var car = Game.current.GenerateCar(IcecreamTutorialCar);
		
		// Getting past the ice cream car fails the passage; destroying it after it was hit
		// succeeds.
		car.OnAfterPass += c =>
		{
			Story.DoLink("fail");
		};

		car.OnDestroyed += c =>
		{
			if (c.WasHit)
			{
				Story.DoLink("success");
			}
		};
	}
	
	[StoryCue("cars-3_icecream", "Enter")]
	private void Icecream2ndChanceEnter()
	{
		// The handler stays subscribed until the Exit cue of the same passage removes it.
		Game.current.OnCarGenerated += Icecream2ndChanceSuccess;
	}
	
	/// <summary>
	/// Only cars that carry an Icecream component are handled; each one's destruction after a hit
	/// pauses cars, forces the wave to end, then follows "success".
	/// </summary>
	private void Icecream2ndChanceSuccess(Car car)
	{
		var icecream = car.gameObject.GetComponent<Icecream>();
		
		if (icecream == null)
		{
			return;
		}
		
		icecream.ResumeCars = false;

		car.OnDestroyed += c =>
		{
			if (!c.WasHit)
			{
				return;
			}
			
			Game.current.PauseCars = true;
			Game.current.WaveForceEnd();
			
			Story.DoLink("success");
		};
	}
	
	[StoryCue("cars-3_icecream", "Exit")]
	private void Icecream2ndChanceExit()
	{
		Game.current.OnCarGenerated -= Icecream2ndChanceSuccess;
	}
	
	[StoryCue("town-tutorial", "Enter")]
	private void TownTutorialEnter()
	{
		// The story variable is reset on entry and counts every town pedestrian hit while the
		// passage is active.
		Story.Vars.pedestriansKilled = 0;
		Game.current.OnCarGenerated += TownTutorialCarGenerated;
	}
	
	private void TownTutorialCarGenerated(Car car)
	{
		// Cars are matched by the prefab reference they were spawned from.
		if (car.Prefab == TownPedestrianPrefab)
		{
			car.OnAfterHit += obj => { Story.Vars.pedestriansKilled++; };
		}
	}
	
	[StoryCue("town-tutorial", "Exit")]
	private void TownTutorialExit()
	{
		Game.current.OnCarGenerated -= TownTutorialCarGenerated;
	}
	
	[StoryCue("gps-tutorial", "Enter")]
	private void GpsTutorialEnter()
	{
		var car = Game.current.GenerateCar(GpsPrefab, Side.Left);
		var gps = car.GetComponent<GpsTurn>();
		// Only the right-turn clip is set, and the left-turn clips are cleared.
		gps.sfxTurnRight = new []{GpsClip};
		gps.sfxTurnLeft = null;
		
		car.OnDestroyed += c =>
		{
			// "done" is followed only if the player is still driving when the GPS car is
			// destroyed.
			if (Game.current.GameState == GameState.Driving)
			{
				Story.DoLink("done");
			}
		};
	}

	[StoryCue("sea-sinking-intro", "Enter")]
	private void SeaSinkingIntro()
	{
		// The seahorse count resets and the ambient restarts from 0, because the wave below uses
		// its playback time as the clock.
		SeaHorsesCollected = 0;
		SeaSinkingAmbient.time = 0f;
		SeaSinkingAmbient.Play();
	}

	[StoryCue("sea-sinking", "Enter")]
	private IEnumerator SeaSinkingWave()
	{
		if (!SeaSinkingAmbient.isPlaying)
		{
			SeaSinkingAmbient.Play();
		}

		// The loop checks once per frame until the ambient's playback time reaches SeaSinkingTime
		// (83 s by default). A crash stops the ambient and ends with no link, and collecting
		// SeaHorsesTotal seahorses follows "rise"; otherwise "sink" is followed.
		while (SeaSinkingAmbient.time < SeaSinkingTime)
		{
			yield return null;

			if (Game.current.GameState == GameState.Crashing || Game.current.GameState == GameState.Crashed)
			{
				SeaSinkingAmbient.Stop();
				yield break;
			}

			if (SeaHorsesCollected >= SeaHorsesTotal)
			{
				Game.current.PauseCars = true;
				SeaSinkingAmbient.Stop();
				Story.DoLink("rise");
				yield break;
			}
		}

		Story.DoLink("sink");
	}
	
	[StoryCue("sea-sunk", "Enter")]
	private void SeaSunk()
	{
		SeaZone.AmbientLoopFadeOut = SeaSunkFadeOutTime;
		// Registering MaxHits hits at once uses up all lives after the ambient loop's fade-out is
		// set.
		Game.current.RegisterHit(null, Side.Center, Game.current.MaxHits);
	}
	
	[StoryCue("ending", "Enter")]
	private void Ending()
	{
		// The ending swaps in the ending text and marks it as not a crash before using up all
		// lives the same way.
		Game.current.GameOverTextTemplate = Game.current.TextTemplateEnding;
		Game.current.GameOverCrash = false;
		Game.current.RegisterHit(null, Side.Center, Game.current.MaxHits);

		if (App.current != null)
		{
			App.current.GameEnding();
		}
	}
}

/*
 * Drives a row of UI images as a lane indicator that follows the player's steering. Start keeps
 * the container's children that lie within its width and hides the rest, then trims the list to an
 * odd count so that one element sits in the middle. Each frame, Update maps the player's source
 * and target lane ratios onto element positions and blends between them with a curve over the time
 * since the last steer. It then sets each image's alpha from the Falloff curve, the lane-change
 * progress and Gain. Start also publishes the instance through the static current property.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class ControllerUI : MonoBehaviour
{
	public static ControllerUI current { get; private set; }

	public Animator RootAnimator;
	public RectTransform ElementContainer;
	public AnimationCurve Falloff;
	public float ChangeLaneTime;
	public AnimationCurve ChangeLaneCurve;
	
	public float Gain;

	private List<Image> _elements = new List<Image>();
	private const float roundingError = 0.001f;

	private void Start()
	{
		current = this;
		
		var linearWidth = ElementContainer.rect.width;
		
		for (var i = 0; i < ElementContainer.childCount; i++)
		{
			var elem = (RectTransform)ElementContainer.GetChild(i);
			
			// Ignore elements placed outside the container.
			if (elem.anchoredPosition.x > linearWidth)
			{
				elem.gameObject.SetActive(false);
			}
			else
			{
				_elements.Add(elem.GetComponent<Image>());
			}
		}
		
		// If an even number of elements are on display, hide the last one.
		// This will make the middle point on the screen coincide with the middle element
		// so that each lane is represented by one element.
		if (_elements.Count % 2 == 0)
		{
			var last = _elements[_elements.Count-1];
			_elements.Remove(last);
			last.gameObject.SetActive(false);
		}
	}

	private void Update()
	{
		// Steering left maps to index 0 and steering right maps to the last index; any other side
		// maps to the middle. For example, with 5 elements the centre gives 5/2 - 0.5 = 2.
		var laneIndex = Player.current.SteerSide == Side.Left ? 0f :
			Player.current.SteerSide == Side.Right ? _elements.Count-1f :
			(_elements.Count / 2f) - 0.5f;
		
		float max = _elements.Count-1;
		
		var laneSource = LaneRatioToElemValue(Player.current.LaneRatioSource, max);
		var laneTarget = LaneRatioToElemValue(Player.current.LaneRatioTarget, max);
		
		// Progress of the lane change runs from 0 at SteerTime to 1 after ChangeLaneTime seconds,
		// shaped by ChangeLaneCurve.
		var laneTimeT = ChangeLaneCurve.Evaluate(Mathf.Clamp01((Time.time - Player.current.SteerTime) / ChangeLaneTime));
		var lane = Mathf.Lerp(laneSource, laneTarget, laneTimeT);
		
		var betweenRange = new Vector2(Mathf.Min(laneSource, laneTarget), Mathf.Max(laneSource, laneTarget));
		
		for (var i = 0; i < _elements.Count; i++)
		{
			var entry = Mathf.Abs(i - laneIndex) <= 0.5f;
			var img = _elements[i];
			var color = img.color;
			// Distance is measured from the image's sibling index in the container rather than
			// from its list index i, then normalised by max so the Falloff curve is read over 0 to
			// 1.
			var falloffT = Mathf.Abs(lane - img.transform.GetSiblingIndex()) / max;
			var entryModifier = entry ? 1f : 1f - laneTimeT;
			// Elements outside the span between the source and target lanes go to zero, unless
			// they are the steered entry.
			var betweenModifier = entry || (i >= betweenRange.x && i <= betweenRange.y) ? 1f : 0f;
			// Gain is added after the modifiers, so it keeps a falloff-shaped floor even where a
			// modifier is zero.
			color.a = Falloff.Evaluate(falloffT) * (entryModifier * betweenModifier + Gain);
			img.color = color;
		}
	}

	private float LaneRatioToElemValue(float laneRatio, float max)
	{
		// With max 4, a ratio of -1 gives 0, 0 gives 2 and 0.5 gives 0.75 * 4 = 3.
		return (laneRatio / 2f + 0.5f) * max; // -1~1 -> 0~max
	}
}

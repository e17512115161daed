/*
 * Shakes a UI element around its starting anchored position each frame. The shake strength depends
 * on how many hits the game has taken, and it decays from a maximum to a minimum as time passes
 * since the last hit.
 */
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public class Jitter : MonoBehaviour
{
	public Vector2[] JitterPerHit;
	public float JitterDecayTime;
	public AnimationCurve JitterDecayCurve;
	
	private RectTransform _rect;
	private Vector2 _anchor;
	
	private void Awake()
	{
		_rect = (RectTransform)transform;
		_anchor = _rect.anchoredPosition;
	}

	public void Hit(float jitter)
	{
	}
	
	private void Update()
	{
		if (App.current.IsPaused || Game.current == null) return;
		
		// The hit count picks a range, clamped to the array, so hits beyond the last entry reuse
		// it.
		var minMax = JitterPerHit[Mathf.Clamp(Game.current.Hits, 0, JitterPerHit.Length-1)];
		
		// t goes from 0 at the moment of the hit to 1 after JitterDecayTime; the curve then blends
		// from x toward y.
		var t = Mathf.Clamp01((Time.time - Game.current.HitTime) / JitterDecayTime);
		var amount = Mathf.Lerp(minMax.x, minMax.y, JitterDecayCurve.Evaluate(t));
		
		_rect.anchoredPosition = _anchor + Random.insideUnitCircle * amount;
	}
}

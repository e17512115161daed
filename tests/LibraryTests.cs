/*
 * Tests shared library helpers on a simulated engine host: Timeline sequencing, the crossfade
 * easing curves, enum flag helpers, transform bounds and paths, a vector swizzle and the file
 * logger. Each timeline test builds a new host object through NewTimeline and chains steps. It
 * then calls Play, advances simulated time with EngineHost.Run or Frame, and asserts on the times
 * or values that the step callbacks recorded. Errors, inherited from EngineTest, is checked empty
 * where a run must also finish without logged errors. The logger test reads a real file on disk,
 * so it waits on wall-clock sleeps rather than simulated frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

public class LibraryTests : EngineTest
{
    /// <summary>
    /// Empty component, there only so each test GameObject has a MonoBehaviour to own a timeline.
    /// </summary>
    class Host : MonoBehaviour
    {
    }

    /// <summary>
    /// No member has the value 8, so the tests use (Parts)8 as an undefined bit. AB names the
    /// combination of A and B.
    /// </summary>
    [Flags]
    enum Parts
    {
        None = 0,
        A = 1,
        B = 2,
        AB = A | B,
        C = 4
    }

    /// <summary>
    /// Each call makes a new GameObject with its own Host, so no two tests share a timeline owner.
    /// </summary>
    static Timeline NewTimeline()
    {
        return new GameObject("t", typeof(Host)).GetComponent<Host>().Timeline(TimelineMode.Update);
    }

    /// <summary>
    /// Passes from just under mark, with 1e-5 of slack for float rounding, up to one frame after
    /// it, because a step can only be seen on the first frame at or past its due time.
    /// </summary>
    static void AssertDueAt(float mark, float time)
    {
        Assert.InRange(time, mark - 1e-5f, mark + EngineHost.FrameTime);
    }

    [Fact]
    public void Timeline_StepsStartTogether_WaitAndHoldMoveTheMark()
    {
        var at = new Dictionary<string, float>();
        // Both tweens start at mark 0, so a and b record 0. Wait moves the mark to the end of the
        // longest running step (0.15). Hold(0.1) then gives 0.25, and Hold(-1) leaves the mark
        // where it was, so "negative" fires together with "hold". The ContainsKey guards keep only
        // the first call, since a tween's callback runs on every frame.
        NewTimeline()
            .Tween(0.05f, s => { if (!at.ContainsKey("a")) at["a"] = Time.time; })
            .Tween(0.15f, s => { if (!at.ContainsKey("b")) at["b"] = Time.time; })
            .Wait().Do(s => at["wait"] = Time.time)
            .Hold(0.1f).Do(s => at["hold"] = Time.time)
            .Hold(-1f).Do(s => at["negative"] = Time.time)
            .Play();
        EngineHost.Run(1f);

        Assert.Equal(0f, at["a"]);
        Assert.Equal(0f, at["b"]);
        AssertDueAt(0.15f, at["wait"]);
        AssertDueAt(0.25f, at["hold"]);
        Assert.Equal(at["hold"], at["negative"]);
        Assert.Empty(Errors);
    }

    [Fact]
    public void Timeline_TweenEndsWithTimeExactlyOne()
    {
        var times = new List<float>();
        // A 0.1 s tween run for 0.5 s must report s.Time 0 on its first call and exactly 1 on its
        // last, with every earlier call below 1.
        NewTimeline().Tween(0.1f, s => times.Add(s.Time)).Play();
        EngineHost.Run(0.5f);

        Assert.Equal(0f, times.First());
        Assert.Equal(1f, times.Last());
        Assert.All(times.Take(times.Count - 1), t => Assert.True(t < 1f));
    }

    [Fact]
    public void Timeline_StepsDueAtTheStartRunInsidePlay()
    {
        var calls = new List<string>();
        // The expected list shows Play running the Do and the tween's first call at once, before
        // any frame passes. The step after Wait is only due when the 1 s tween ends, so "later" is
        // absent.
        NewTimeline().Do(s => calls.Add("do")).Tween(1f, s => calls.Add("tween")).Wait().Do(s => calls.Add("later")).Play();

        Assert.Equal(new[] { "do", "tween" }, calls);
    }

    [Fact]
    public void Timeline_FramesCallsEveryIndexOnceInOrder()
    {
        var indices = new List<int>();
        NewTimeline().Frames(0.05f, 10, (s, i) => indices.Add(i)).Play();
        EngineHost.Run(0.5f);

        // Indices 0 through 9 must each appear once, in ascending order.
        Assert.Equal(Enumerable.Range(0, 10), indices);
    }

    [Fact]
    public void Timeline_StopEndsItAndNestedTimelines()
    {
        Timeline timeline = null, nested = null;
        var calls = new List<string>();
        // The nested timeline, the frames step and the tween all start at mark 0. The exact
        // expected list shows that once Stop runs inside frame 1's callback, no step calls again
        // in the remaining second, the nested tween included, and both timelines report ended.
        timeline = NewTimeline()
            .Nest(n => nested = n.Tween(1f, s => calls.Add("nested")))
            .Frames(0.1f, 10, (s, i) =>
            {
                calls.Add("frame" + i);
                if (i == 1)
                    timeline.Stop();
            })
            .Tween(1f, s => calls.Add("tween"))
            .Play();
        EngineHost.Run(1f);

        Assert.Equal(new[] { "nested", "tween", "nested", "frame0", "frame1" }, calls);
        Assert.True(timeline.IsEnded);
        Assert.True(nested.IsEnded);
    }

    [Fact]
    public void Timeline_EndsWithItsObject()
    {
        var host = new GameObject("t", typeof(Host)).GetComponent<Host>();
        int calls = 0;
        // One frame runs the tween, then the owner is destroyed. From the frame after the destroy,
        // calls must not grow for a further second and nothing may be logged.
        host.Timeline(TimelineMode.Update).Tween(1f, s => calls++).Play();
        EngineHost.Frame();
        UnityEngine.Object.Destroy(host.gameObject);
        EngineHost.Frame();
        int before = calls;
        EngineHost.Run(1f);

        Assert.Equal(before, calls);
        Assert.Empty(Errors);
    }

    /// <summary>
    /// Each curve is checked on a rising range (0.2 to 1) and a falling one (1 to 0), and must hit
    /// start at t 0 and end at t 1 to 4 decimals. Dividing by end - start normalizes direction, so
    /// on 1 to 0 a midpoint value of 0.7 gives progress 0.3. That is below half, as the dip curve
    /// (side -1) needs, while the rise curve must be past half.
    /// </summary>
    [Theory]
    [InlineData(AudioChannelPool.CrossFadeDipCurve, -1)]
    [InlineData(AudioChannelPool.CrossFadeRiseCurve, 1)]
    public void CrossFadeCurves_RunStartToEnd_DippingOrRisingMidway(Easing.EaseType type, int side)
    {
        var curve = Easing.GetEasingFunction(type);
        foreach (var ends in new[] { new[] { 0.2f, 1f }, new[] { 1f, 0f } })
        {
            float start = ends[0], end = ends[1];
            Assert.Equal(start, curve(start, end, 0f), 4);
            Assert.Equal(end, curve(start, end, 1f), 4);
            float progress = (curve(start, end, 0.5f) - start) / (end - start);
            Assert.Equal(side, Math.Sign(progress - 0.5f));
        }
    }

    [Fact]
    public void Enum_InAndHasFlag()
    {
        // In is true only for a value equal to one of the listed ones, so C is not In A or AB.
        // HasFlag is called through its class name because an instance method such as Enum.HasFlag
        // would otherwise be chosen over the extension. It is true when the values share any bit
        // (A|C shares A with AB), and false for None against None.
        Assert.True(Parts.B.In(Parts.A, Parts.B));
        Assert.False(Parts.C.In(Parts.A, Parts.AB));
        Assert.True(EnumExtensions.HasFlag(Parts.A | Parts.C, Parts.AB));
        Assert.False(EnumExtensions.HasFlag(Parts.A, Parts.B));
        Assert.False(EnumExtensions.HasFlag(Parts.None, Parts.None));
    }

    [Fact]
    public void Enum_GetFlagsAndIndividualFlags()
    {
        var all = Parts.A | Parts.B | Parts.C;
        // GetFlags gives the named combination AB plus C, while GetIndividualFlags gives the
        // single-bit members. An undefined bit such as 8 empties both lists, and None on its own
        // gives None.
        Assert.Equal(new Enum[] { Parts.AB, Parts.C }, all.GetFlags());
        Assert.Equal(new Enum[] { Parts.A, Parts.B, Parts.C }, all.GetIndividualFlags());
        Assert.Empty((Parts.A | (Parts)8).GetFlags());
        Assert.Empty((Parts.A | (Parts)8).GetIndividualFlags());
        Assert.Equal(new Enum[] { Parts.None }, Parts.None.GetFlags());
    }

    [Fact]
    public void Transform_GetBoundsAndPath()
    {
        var root = new GameObject("root", typeof(Collider));
        root.transform.position = new Vector3(50f, 50f, 50f);
        root.GetComponent<Collider>().bounds = new Bounds(new Vector3(0f, 10f, 0f), Vector3.one * 2f);
        var child = new GameObject("child", typeof(Renderer));
        child.GetComponent<Renderer>().bounds = new Bounds(new Vector3(4f, 0f, 0f), Vector3.one * 2f);
        child.transform.SetParent(root.transform);
        var grandchild = new GameObject("grandchild", typeof(Collider));
        grandchild.GetComponent<Collider>().bounds = new Bounds(new Vector3(0f, -4f, 0f), Vector3.one * 2f);
        grandchild.transform.SetParent(child.transform);
        var inactive = new GameObject("inactive", typeof(Renderer));
        inactive.GetComponent<Renderer>().bounds = new Bounds(new Vector3(100f, 0f, 0f), Vector3.one * 2f);
        inactive.transform.position = new Vector3(100f, 0f, 0f);
        inactive.transform.SetParent(root.transform);
        inactive.SetActive(false);

        // Root collider y 9..11, child renderer x 3..5 and grandchild collider y -5..-3, each 2
        // units wide, give (-1,-5,-1)..(5,11,1). The inactive renderer at x 100 is never included.
        // false leaves out the root's own bounds (max y 1). Depth 0 keeps only the root, and depth
        // 1 adds the child but not the grandchild (min y -1).
        AssertBounds(new Vector3(-1f, -5f, -1f), new Vector3(5f, 11f, 1f), root.transform.GetBounds());
        AssertBounds(new Vector3(-1f, -5f, -1f), new Vector3(5f, 1f, 1f), root.transform.GetBounds(false));
        AssertBounds(new Vector3(-1f, 9f, -1f), new Vector3(1f, 11f, 1f), root.transform.GetBounds(true, 0));
        AssertBounds(new Vector3(-1f, -1f, -1f), new Vector3(5f, 11f, 1f), root.transform.GetBounds(true, 1));
        Assert.Equal("/root/child/grandchild", grandchild.transform.GetPath());
    }

    static void AssertBounds(Vector3 min, Vector3 max, Bounds bounds)
    {
        // Comparing formatted strings makes values agree only to the precision that
        // Vector3.ToString prints.
        Assert.Equal(min.ToString(), bounds.min.ToString());
        Assert.Equal(max.ToString(), bounds.max.ToString());
    }

    [Fact]
    public void Vector_XyDropsZ()
    {
        Assert.Equal(new Vector2(1f, 2f), new Vector3(1f, 2f, 3f).xy());
    }

    [Fact]
    public void Logger_WritesTimestampedLines()
    {
        // The Multiline regex with an optional \r matches one timestamped line, to milliseconds,
        // followed by " - " and the formatted message, under either line ending.
        string path = Path.Combine(Application.dataPath, "logger.txt"), text = "";
        var line = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} - a 1\r?$", RegexOptions.Multiline);
        Logger.Start();
        Logger.Log("a {0}", 1);
        // The line may not be on disk as soon as Log returns, so the file is polled up to 40
        // times, 50 ms apart. FileShare.ReadWrite lets each read open the file while the logger
        // may still hold it.
        for (int i = 0; i < 40 && !line.IsMatch(text); i++)
        {
            Thread.Sleep(50);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                text = reader.ReadToEnd();
        }
        Logger.Stop();
        Thread.Sleep(300);

        Assert.Matches(line, text);
    }
}

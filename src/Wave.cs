/*
 * Animator state behaviour that pushes a wave's settings into the game when its state is entered,
 * and reports the wave's end when the state is left.
 */
using UnityEngine;
using UnityEngine.Experimental.Director;

public class Wave : StateMachineBehaviour
{
    public float CarBufferTime;
    public float HitPauseTime;
    public float CarFreqModifier;
    public CarGroup[] CarGroups;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex, AnimatorControllerPlayable controller)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex, controller);

        Game.current.WaveIsStarting = false;

        // A value of zero or less keeps the game's current setting, and CarGroups is replaced only
        // when it is non-empty. CarFreqModifier is always applied.
        if(CarBufferTime > 0f)
            Game.current.CarBufferTime = CarBufferTime;
        if(HitPauseTime > 0f)
            Game.current.HitPauseTime = HitPauseTime;

        Game.current.CarFreqModifier = CarFreqModifier;
        if(CarGroups != null && CarGroups.Length > 0)
            Game.current.CarGroups = CarGroups;
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        
        // The end is reported only when the animator's skip flag is false.
        if(!animator.GetBool(Game.WaveSkipSwitch))
            Game.current.WaveHasEnded(true);
    }
}

/*
 * Blinks a button's target graphic toward a color at a fixed interval, counting down game-update
 * time. Each time the interval runs out, a DOTween colour tween starts if the validator allows it;
 * by default that is only while no research is in progress. The component registers with
 * ObserversManager for game updates and game-ready events in Start and on each later enable, and
 * unregisters on disable. The game-ready callback restarts the countdown, restores the original
 * colour and kills any running tween.
 */
using DG.Tweening;
using static Research;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

public class UIElementBlink : MonoBehaviour, IGameUpdate,
    Classes.Core.GameReadyEvent
{
    [SerializeField] [InspectorButton("ExecuteBlinkAnimation")]
    bool blinkTest;

    [SerializeField] float m_blinkInterval = 600f;
    [SerializeField] float m_blinkDurationInterval = 1.5f;
    [SerializeField] int m_blinksCount = 5;
    [SerializeField] Button m_targetButton;
    [SerializeField] Color m_blinkColor = Color.red;

    IBlinkTriggerValidator m_blinkTriggerValidator = new ResearchTriggerValidator();

    Color m_originalColor;
    Tweener m_currentTween;
    
    float m_countdownTime = -1;
    /// <summary>
    /// OnEnable runs before Start on first activation, so this flag keeps that first OnEnable from
    /// registering a second time alongside Start.
    /// </summary>
    bool m_started;
    void Start()
    {
        m_started = true;
        if (m_targetButton != null && m_targetButton.targetGraphic != null)
        {
            // The colour captured here is what every blink starts from and what game-ready
            // restores.
            m_originalColor = m_targetButton.targetGraphic.color;    
        }
        
        m_countdownTime = m_blinkInterval;
        
        ObserversManager<IGameUpdate>.Add(this);
        ObserversManager<Classes.Core.GameReadyEvent>.Add(this);
    }

    void OnEnable()
    {
        if (!m_started)
        {
            return;
        }

        ObserversManager<IGameUpdate>.Add(this);
        ObserversManager<Classes.Core.GameReadyEvent>.Add(this);
    }

    void OnDisable()
    {
        ObserversManager<IGameUpdate>.Remove(this);
        ObserversManager<Classes.Core.GameReadyEvent>.Remove(this);
    }

    public void GameUpdate()
    {
        // The countdown uses the game's TimeManager delta rather than Unity's Time, so with the
        // default 600 the first blink comes 600 of those time units after Start.
        m_countdownTime -= DrateLix.Time.TimeManager.deltaTime;
        if (m_countdownTime > 0f)
        {
            return;
        }

        m_countdownTime = m_blinkInterval;
        ExecuteBlinkAnimation();
    }

    void ExecuteBlinkAnimation()
    {
        if (m_blinkTriggerValidator != null && !m_blinkTriggerValidator.ShouldBlink())
        {
            return;
        }
        
        if (m_targetButton == null || m_targetButton.targetGraphic == null)
        {
            return;
        }

        // A blink already in progress is left to finish instead of being restarted.
        if (m_currentTween != null && m_currentTween.IsPlaying())
        {
            return;
        }
       
        m_targetButton.targetGraphic.color = m_originalColor;
        
        
        // Ease.Flash with an overshoot of twice the blink count flashes toward the blink colour
        // and back over the whole duration. With the defaults, the tween lasts 5 × 1.5 = 7.5 and
        // makes 10 flashes; the even count ends on the start colour.
        m_currentTween = m_targetButton.targetGraphic.DOColor(m_blinkColor, m_blinkDurationInterval * m_blinksCount)
            .SetEase(Ease.Flash, m_blinksCount * 2);
    }

    public void OnGameReady()
    {
        m_countdownTime = m_blinkInterval;
        
        //sometimes blinking animation gets stuck, so reset settings on game ready
        if (m_targetButton == null || m_targetButton.targetGraphic == null)
        {
            return;
        }
        
        m_targetButton.targetGraphic.color = m_originalColor;
        
        if (m_currentTween != null)
        {
            m_currentTween.Kill();
            m_currentTween = null;
        }
    }

    public class ResearchTriggerValidator : IBlinkTriggerValidator
    {
        public bool ShouldBlink()
        {
            // The research manager is resolved on every check, so the answer follows whatever
            // research is current at blink time.
            var researchManager = DependencyResolver.Get<Manager>(true);
            return researchManager.currentResearch == null;
        }
    }

    public interface IBlinkTriggerValidator
    {
        bool ShouldBlink();
    }
}

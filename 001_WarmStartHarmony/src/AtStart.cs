/*
 * Runs once, the moment the game starts. It tries the tables, then the icons, then the words, in
 * that order. It logs each failure with its message, then destroys the object it runs on.
 */
using System;
using UnityEngine;

namespace WarmStartHarmony
{
    /// <summary>
    /// Puts the look-up tables, the icons and the words in at the game's start. Each one is tried on its
    /// own, so that a failure leaves that part to the game.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class AtStart : MonoBehaviour
    {
        void Awake()
        {
            try { Tables.Begin(); }
            catch (Exception e) { WarmStart.Companion.Log("the look-ups by table could not be put in (" + e.Message + "): the game does its own"); }
            try { Icons.Begin(); }
            catch (Exception e) { WarmStart.Companion.Log("the icons made without waking could not be put in (" + e.Message + "): the game makes its own"); }
            try { Words.Begin(); }
            catch (Exception e) { WarmStart.Companion.Log("the words looked up once could not be put in (" + e.Message + "): the localiser answers for itself"); }
            // All the work happens in Awake, so the object is removed right after the three have
            // been tried, whatever became of each.
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

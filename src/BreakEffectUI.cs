/*
 * Plays a short burst effect on a UI object and then destroys the object. Initialize picks one of
 * four animations by number and runs it as a coroutine; any other number destroys the object at
 * once. Each animation builds its pieces as child Image objects under this transform. It moves and
 * fades them every frame on scaled time, so the effect pauses while Time.timeScale is 0. When its
 * duration ends it destroys the whole object, children included, so each instance plays one effect
 * once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Nodegram
{
    public class BreakEffectUI : MonoBehaviour
    {
        /// <summary>
        /// Call once, right after adding the component. size scales every piece, and color gives
        /// the tint, whose alpha the animation then replaces.
        /// </summary>
        public void Initialize(int effectType, Vector2 size, Color color)
        {
            switch (effectType)
            {
                case 1:
                    StartCoroutine(AnimateParticles(size, color));
                    break;
                case 2:
                    StartCoroutine(AnimateLines(size, color));
                    break;
                case 3:
                    StartCoroutine(AnimateSmokeShape(true, size, color));
                    break;
                case 4:
                    StartCoroutine(AnimateSmokeShape(false, size, color));
                    break;
                default:
                    Destroy(gameObject);
                    break;
            }
        }

        /// <summary>
        /// Twelve square dots fly outward, 30 degrees apart. For a 100x60 size the radius is 30,
        /// each dot is 18 units wide, and each ends 90 units from the centre after 0.4 seconds.
        /// </summary>
        private IEnumerator AnimateParticles(Vector2 size, Color color)
        {
            float duration = 0.4f;
            float elapsed = 0f;
            int count = 12;

            List<RectTransform> particles = new List<RectTransform>();
            List<Vector2> directions = new List<Vector2>();
            float radius = Mathf.Min(size.x, size.y) * 0.5f;

            for (int i = 0; i < count; i++)
            {
                GameObject p = new GameObject("Particle", typeof(RectTransform), typeof(Image));
                p.transform.SetParent(transform, false);
                RectTransform prt = p.GetComponent<RectTransform>();
                float pSize = radius * 0.6f;
                prt.sizeDelta = new Vector2(pSize, pSize);
                prt.anchoredPosition = Vector2.zero;

                Image img = p.GetComponent<Image>();
                // With no sprite the Image draws a plain tinted rectangle.
                img.sprite = null;
                img.color = color;

                particles.Add(prt);
                
                float angle = i * (Mathf.PI * 2f / count);
                directions.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)));
            }

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // On the last frame t can pass 1. Mathf.Lerp clamps it, so the distance stops at
                // three radii and alpha stops at zero.
                float t = elapsed / duration;
                float dist = Mathf.Lerp(0f, radius * 3f, t);
                float alpha = Mathf.Lerp(1f, 0f, t);

                for (int i = 0; i < count; i++)
                {
                    if (particles[i] != null)
                    {
                        particles[i].anchoredPosition = directions[i] * dist;
                        Image img = particles[i].GetComponent<Image>();
                        if (img != null)
                        {
                            // Only alpha changes; the red, green and blue set at creation are
                            // kept.
                            img.color = new Color(img.color.r, img.color.g, img.color.b, alpha);
                        }
                    }
                }
                yield return null;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Moves outward like the dots, but with twelve bars, each 0.18 radius wide and a random
        /// 0.65 to 0.75 radius long, fading over 0.5 seconds.
        /// </summary>
        private IEnumerator AnimateLines(Vector2 size, Color color)
        {
            float duration = 0.5f;
            float elapsed = 0f;
            int count = 12;

            List<RectTransform> lines = new List<RectTransform>();
            List<Vector2> directions = new List<Vector2>();
            float radius = Mathf.Min(size.x, size.y) * 0.5f;

            for (int i = 0; i < count; i++)
            {
                GameObject l = new GameObject("Line", typeof(RectTransform), typeof(Image));
                l.transform.SetParent(transform, false);
                RectTransform lt = l.GetComponent<RectTransform>();
                float width = radius * 0.18f;
                float length = radius * Random.Range(0.65f, 0.75f);
                lt.sizeDelta = new Vector2(width, length);

                float angle = i * (Mathf.PI * 2f / count);
                // A bar's length lies on its local y axis, which points at 90 degrees, so
                // subtracting 90 aligns it with its travel direction. For i = 0 the rotation is
                // -90 and the bar points right, along (1, 0).
                lt.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg - 90f);
                lt.anchoredPosition = Vector2.zero;

                Image img = l.GetComponent<Image>();
                img.sprite = null;
                img.color = color;

                lines.Add(lt);
                directions.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)));
            }

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                float dist = Mathf.Lerp(0f, radius * 3f, t);
                float alpha = Mathf.Lerp(1f, 0f, t);

                for (int i = 0; i < count; i++)
                {
                    if (lines[i] != null)
                    {
                        lines[i].anchoredPosition = directions[i] * dist;
                        Image img = lines[i].GetComponent<Image>();
                        if (img != null)
                        {
                            img.color = new Color(img.color.r, img.color.g, img.color.b, alpha);
                        }
                    }
                }
                yield return null;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Six puffs wait their own delays, then drift, grow and fade for half a second each.
        /// isCircle uses NodegramMain.Instance.GetCircleSprite() instead of a plain rectangle.
        /// </summary>
        private IEnumerator AnimateSmokeShape(bool isCircle, Vector2 size, Color color)
        {
            float duration = 0.8f;
            int count = 6;

            List<RectTransform> smokes = new List<RectTransform>();
            List<Image> images = new List<Image>();
            List<Vector2> startOffsets = new List<Vector2>();
            List<Vector2> driftDirs = new List<Vector2>();
            List<Vector2> baseSizes = new List<Vector2>();
            List<float> delays = new List<float>();

            float radius = Mathf.Min(size.x, size.y) * 0.7f;

            for (int i = 0; i < count; i++)
            {
                GameObject s = new GameObject("Smoke", typeof(RectTransform), typeof(Image));
                s.transform.SetParent(transform, false);
                RectTransform st = s.GetComponent<RectTransform>();
                float sizeScale = Random.Range(0.8f, 1.3f);
                st.sizeDelta = new Vector2(radius * sizeScale, radius * sizeScale);

                // Start points lie within 40 percent of the width and height on either side of the
                // centre.
                Vector2 offset = new Vector2(
                    Random.Range(-size.x * 0.4f, size.x * 0.4f), 
                    Random.Range(-size.y * 0.4f, size.y * 0.4f)
                );
                st.anchoredPosition = offset;

                Image img = s.GetComponent<Image>();
                img.sprite = isCircle ? NodegramMain.Instance.GetCircleSprite() : null;
                // Puffs start fully transparent, so none shows before its delay.
                img.color = new Color(color.r, color.g, color.b, 0f);

                smokes.Add(st);
                images.Add(img);
                startOffsets.Add(offset);
                
                baseSizes.Add(st.sizeDelta);
                // A random direction scaled to 10 to 30 units; this is the total drift once t
                // reaches 1.
                driftDirs.Add(new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f)).normalized * Random.Range(10f, 30f));
                // Delays reach at most 0.3 seconds, and 0.3 plus the 0.5 second life equals the
                // 0.8 second total, so every puff has finished when the object is destroyed.
                delays.Add(Random.Range(0f, 0.3f));
            }

            float elapsed = 0f;
            float indvDuration = 0.5f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;

                for (int i = 0; i < count; i++)
                {
                    if (smokes[i] != null)
                    {
                        float time = elapsed - delays[i];
                        if (time < 0f)
                        {
                            images[i].color = Color.clear;
                            continue;
                        }

                        // The clamp holds a finished puff at zero alpha and full size until the
                        // whole effect ends.
                        float t = Mathf.Clamp01(time / indvDuration);
                        float alpha = Mathf.Lerp(0.75f, 0f, t);
                        
                        smokes[i].anchoredPosition = startOffsets[i] + driftDirs[i] * t;
                        // Size grows from 1 to 2.2 times its base, so a base of 50 reaches 110.
                        smokes[i].sizeDelta = baseSizes[i] * Mathf.Lerp(1f, 2.2f, t);

                        if (images[i] != null)
                        {
                            images[i].color = new Color(color.r, color.g, color.b, alpha);
                        }
                    }
                }
                yield return null;
            }
            Destroy(gameObject);
        }
    }
}

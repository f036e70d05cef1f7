using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    /// <summary>The kind of cloud a layer is, in the words the meteorologists' forecast uses.</summary>
    public enum CloudKind
    {
        None,
        Cumulus,
        Cumulonimbus,
        Stratocumulus,
        Stratus,
        Nimbostratus,
        Altocumulus,
        Altostratus,
        Cirrus,
        Fog,
        Dust
    }

    /// <summary>One layer of the sky at one place.</summary>
    public struct CloudLayer
    {
        public CloudKind Kind;
        /// <summary>0 clear to 1 overcast.</summary>
        public float Cover;
        /// <summary>Metres, the bottom and the top of it.</summary>
        public float Base;
        public float Top;
        /// <summary>How much water is in it, 0 to 1.</summary>
        public float Water;
    }

    /// <summary>The weather at one place on one world.</summary>
    public struct WeatherHere
    {
        /// <summary>The cloud layers, low, middle and high, each zero where there is none.</summary>
        public CloudLayer Low;
        public CloudLayer Middle;
        public CloudLayer High;
        /// <summary>How much rain is falling now, 0 to 1.</summary>
        public float Rain;
        /// <summary>How much snow.</summary>
        public float Snow;
        /// <summary>How bad the storm is, 0 to 1.</summary>
        public float Storm;
        /// <summary>How thick the fog reads at the ground, 0 to 1.</summary>
        public float Fog;
        /// <summary>How much of the sky is full of dust, 0 to 1.</summary>
        public float Dust;
        /// <summary>How still the air is, the way the astronomers read it.</summary>
        public float Seeing;
        /// <summary>The wind at this place.</summary>
        public Vector3d Wind;
        /// <summary>How gusty it is, 0 to 1.</summary>
        public float Gusts;
        public Vector3d Drift;
        /// <summary>The temperature at this place.</summary>
        public float Temperature;
        /// <summary>How much of the sky is covered by all the layers together.</summary>
        public float Cover { get { return 1f - (1f - Low.Cover) * (1f - Middle.Cover) * (1f - High.Cover); } }
    }

    /// <summary>How the light is at a place once the weather is taken into account.</summary>
    public struct WeatherShade
    {
        /// <summary>How much of the sun gets through, 1 all of it, 0 none.</summary>
        public float Sun;
        /// <summary>How much of the sky's own light is left, 1 all of it, 0 none.</summary>
        public float Sky;
        public float Grey;
        public bool SunDimmed;
        /// <summary>Nothing in the way at all.</summary>
        public static readonly WeatherShade Clear = new WeatherShade { Sun = 1f, Sky = 1f, Grey = 0f };
    }

    /// <summary>
    /// Somebody's weather, asked at a place and a moment.
    /// </summary>
    public interface IWeather
    {
        /// <summary>The name the player is told.</summary>
        string Name { get; }

        /// <summary>What the weather is at that place.</summary>
        WeatherHere At(CelestialBody body, double latitude, double longitude, double ut);

        /// <summary>The wind at that place.</summary>
        Vector3d Wind(CelestialBody body, Vector3d world, double ut);

        /// <summary>How much cloud is there, 0 to 1, at that altitude above the ground.</summary>
        float Cloud(CelestialBody body, double latitude, double longitude, double altitude, double ut);

        /// <summary>Fills the list with the weather's own rain cells near that place and returns how many there are.</summary>
        int Cells(CelestialBody body, double latitude, double longitude, double radius, double ut, List<WeatherCell> into);

        /// <summary>How the light is there, 1 where it is as it is, less than 1 where a cloud has it.</summary>
        WeatherShade Shade(CelestialBody body, Vector3d world, Vector3d toSun, double ut);
    }

    /// <summary>One rain cell of the weather, lying over a place.</summary>
    public struct WeatherCell
    {
        public int Id;
        /// <summary>Where the cell lies right now.</summary>
        public double Latitude;
        public double Longitude;
        /// <summary>How big the cell is, in metres, from its middle to its edge.</summary>
        public float Radius;
        /// <summary>The bottom and the top of the cell, in metres above the ground.</summary>
        public float Base;
        public float Top;
        /// <summary>How far along its life it is, 0 at its first to 1 at its last.</summary>
        public float Life;
        /// <summary>How hard the cell's storm is right now, 0 to 1.</summary>
        public float Strength;
        /// <summary>How much rain from it is falling right now, 0 to 1.</summary>
        public float Rain;
        /// <summary>Whether it is a thunderstorm.</summary>
        public bool Thunder;
        public Vector3d Drift;
    }

    /// <summary>
    /// One lightning stroke: where, when, and how hard.
    /// </summary>
    public struct WeatherFlash
    {
        public int Id;
        public CelestialBody Body;
        /// <summary>Where the bolt was.</summary>
        public double Latitude;
        public double Longitude;
        /// <summary>The column it came out of, in metres above the ground.</summary>
        public float Bottom;
        public float Top;
        /// <summary>Whether it reached the ground.</summary>
        public bool Ground;
        /// <summary>When, game seconds.</summary>
        public double Time;
        /// <summary>How hard, 0 to 1.</summary>
        public float Brightness;
        /// <summary>How many strokes it was made of.</summary>
        public int Strokes;
        /// <summary>The number the flash is drawn by, so two boxes telling of one stroke draw the one the other drew.</summary>
        public int Seed;
    }

    /// <summary>
    /// Everybody's connection to somebody's weather.
    /// </summary>
    ///
    /// <remarks>
    /// With no provider, or one that fails, every question gets the answer of a calm, clear sky.
    /// </remarks>
    public static class Weather
    {
        static IWeather provider;
        static bool complained;
        static readonly List<WeatherFlash> recent = new List<WeatherFlash>();
        public static IWeather Provider { get { return provider; } set { provider = value; Kit.Log("Keystone", value != null ? "the weather comes from " + value.Name : "no weather"); } }

        // Whether there is a provider at all.
        public static bool There { get { return provider != null; } }

        /// <summary>The weather where there is none to speak of.</summary>
        public static WeatherHere Clear(CelestialBody body) { return new WeatherHere { Seeing = 40000f }; }

        static void Complain(Exception ex) { if (!complained) { complained = true; Kit.Log("Keystone", "the weather failed (said once): " + ex); } }

        public static WeatherHere At(CelestialBody body, double latitude, double longitude, double ut) { IWeather p = provider; if (p != null && body != null) { try { return p.At(body, latitude, longitude, ut); } catch (Exception ex) { Complain(ex); } } return Clear(body); }
        public static WeatherHere At(CelestialBody body, Vector3d world) { if (body == null) return Clear(null); return At(body, body.GetLatitude(world, false), body.GetLongitude(world, false), Planetarium.GetUniversalTime()); }
        public static Vector3d Wind(CelestialBody body, Vector3d world, double ut) { IWeather p = provider; if (p != null && body != null) { try { return p.Wind(body, world, ut); } catch (Exception ex) { Complain(ex); } } return Vector3d.zero; }
        public static float Cloud(CelestialBody body, double latitude, double longitude, double altitude, double ut) { IWeather p = provider; if (p != null && body != null) { try { return p.Cloud(body, latitude, longitude, altitude, ut); } catch (Exception ex) { Complain(ex); } } return 0f; }
        public static int Cells(CelestialBody body, double latitude, double longitude, double radius, double ut, List<WeatherCell> into) { IWeather p = provider; if (p != null && body != null && into != null) { try { return p.Cells(body, latitude, longitude, radius, ut, into); } catch (Exception ex) { Complain(ex); } } return 0; }
        public static WeatherShade Shade(CelestialBody body, Vector3d world, Vector3d toSun, double ut) { IWeather p = provider; if (p != null && body != null) { try { return p.Shade(body, world, toSun, ut); } catch (Exception ex) { Complain(ex); } } return WeatherShade.Clear; }

        // Raised for every flash that is reported.
        public static event Action<WeatherFlash> Flashed;
        public static IList<WeatherFlash> Recent { get { return recent; } }

        // Remembered first, so a <see cref="Recent"/> read inside somebody's <see cref="Flashed"/> already contains it; thirty game seconds' worth, at most sixty-four.
        public static void Flash(WeatherFlash flash)
        {
            recent.Add(flash);
            while (recent.Count > 0 && (recent.Count > 64 || flash.Time - recent[0].Time > 30.0)) recent.RemoveAt(0);

            Action<WeatherFlash> told = Flashed;
            if (told == null) return;
            foreach (Delegate one in told.GetInvocationList())
                try { ((Action<WeatherFlash>)one)(flash); }
                catch (Exception ex) { Complain(ex); }   // one listener that throws must not cut off the next one
        }
    }
}

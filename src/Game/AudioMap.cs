using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using PathwayToMiririx.Scenes;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Tells you where you are, on request.
    ///
    /// Press M at any time and hear a short spoken description of the place you
    /// are standing in: the castle main hall or its upper hall (whichever floor you
    /// are on), the road to the castle, the forest, the cave, the Evil Forest.
    /// Press M again to hear it again. The wording goes to the subtitles as well.
    /// </summary>
    public static class AudioMap
    {
        /// <summary>
        /// One source shared by every scene, made on first use by Ensure.
        /// </summary>
        static AudioSource _src;
        /// <summary>
        /// Kept only to name the map in the stop log.
        /// </summary>
        static string _playing;

        // Castle main hall: says where you stand, not only what is there.
        const string LOWER =
            "Map of the castle's main hall. You begin near the south wall, facing north. "
            + "The hall is a great square, forty-three steps from wall to wall. In its middle stands a stone tower, seven steps ahead of where you begin. Its door faces you, on its south side. Inside it, the staircase climbs north to the upper hall. The stairs stay closed until you hold all four treasures of this hall. In the middle of each of the hall's four walls, north, south, east and west, a passage leads eight steps down a corridor to a dungeon. "
            + "The south passage is just behind you as you begin. Each dungeon is a large room, twenty steps across. The two bags of gold and the two bows lie in these four dungeons, one to a room, dealt afresh each new game. Listen out for Miririx's call, be courageous and answer, and help will be given. Miririx's call is the horn you hear when you face a dungeon's door. Press M to hear this map again.";

        // Castle upper hall, the same square as the main hall below it.
        const string UPPER =
            "Map of the castle's upper hall. You arrive on the north side of the stone tower, facing north, with the tower behind you. "
            + "The upper hall is the same great square as the hall below, forty-three steps from wall to wall. As below, in the middle of each wall, north, south, east and west, a passage leads eight steps down a corridor to a dungeon. The tower itself is the fifth dungeon. Its door is on its south side, so walk round the tower to reach it. "
            + "The lame horse, the sword, the net and the bag of medicine lie in four of the five dungeons. The elders' sword lies in the last, and lets itself be taken only after the other four. Press M to hear this map again.";

        // The road to the castle: one road all the way to the gate.
        const string ROAD =
            "Map of the road to the castle. A country road runs straight ahead of you, all the way to the castle gate. "
            + "Brown hedges line it on both sides, with farm fields beyond them. There are no turnings to miss. Keep walking with the arrow keys, and the road brings you to the gate as the sun sets. "
            + "On later games, the walk begins at a fork: the country road, or a gently sloping mountain path to the castle's back entrance. "
            + "Press M to hear this map again.";

        // The forest: the water is the compass.
        const string FOREST =
            "Map of the forest. You arrive in a clearing at the forest's heart, facing north. "
            + "The forest is round, about two hundred and ten steps across. Its edge is a dense wall of trees, about a hundred and five steps from the clearing in every direction. "
            + "The water is your compass. A river crosses the whole forest from west to east, about forty steps north of the clearing, winding as it goes. "
            + "A brook begins about fifty-five steps to the south-east and runs away to the south. Another brook runs north to south through the west of the forest, about seventy steps from the clearing. "
            + "A spring runs under the ground about twenty-five steps to the south-west. Walk over it and you hear it beneath your feet. "
            + "High above, beyond the forest to the north-east, a mountain stream falls. It cannot be reached, but you can steer by it from anywhere. "
            + "Two villages stand in the forest, one to the north-east and one to the south-west, each about seventy steps from the clearing. A straight path leads to each of them from the clearing. "
            + "Creatures, witches, gangs and toyols (impish, mischievous spirits) roam the forest and turn up in different places every game. "
            + "Press M to hear this map again.";

        // The cave: from the cliff outside, through the great hall and the lair, to the fork.
        const string CAVE =
            "Map of the cave. You begin in the open air, below a long cliff. The cliff face is forty steps ahead of you. "
            + "Between you and the cliff stand tall boulders, thorn bushes and deep pits. Work your way round them. "
            + "The cave's mouth is a gap somewhere in the cliff face, in a different place every game. Find it by the faint, cold draught breathing out of it. "
            + "Eight monsters guard it, and the mouth stays barred until all eight are dead. "
            + "Inside is the great hall, seventy-two steps wide and sixty steps deep. "
            + "Hidden in nooks along its walls lie bags of gold, hammers and nails, bottles and other things for catching evil spirits, and a music score that can put a dragon to sleep. Each gives off a faint sound to find it by. "
            + "At the far end of the hall, in the middle, a narrow passage fifteen steps long leads on to the dragons' lair, forty-four steps wide and sixty-five steps deep. "
            + "Beyond the lair, a wide passage of forty steps narrows into a tunnel sixty steps long. It ends in a small chamber where the way forks three ways: left, ahead and right. "
            + "Only one of them leads on to the Evil Forest. A wrong way brings you back to the start of the tunnel. "
            + "Press M to hear this map again.";

        // The Evil Forest: almost nothing to steer by.
        const string EVIL =
            "Map of the Evil Forest. A round forest of dead trees, about two hundred and fifty steps across, with a solid ring of trees at its edge. "
            + "There are no streams, no villages and no birdsong here. Almost nothing helps you steer. "
            + "Three broken ruins stand somewhere among the trees, in different places each visit. They are the only fixed things to steer by. "
            + "Great dead trees spread their roots across the ground. Look at their roots. "
            + "Press M to hear this map again.";

        public static void Play()
        {
            // A new request cuts off whatever is being spoken.
            PathwayToMiririx.Accessibility.Speech.Stop();

            // Pressing M again restarts the same source from the start, since Play is called on it
            // again.
            var scene = SceneManager.GetActiveScene().name;
            var (clipName, wording) = For(scene);
            // An unknown scene gives no clip name, and nothing is loaded.
            var clip = clipName != null ? Resources.Load<AudioClip>($"Audio/Voice/Maps/{clipName}") : null;

            // A missing scene and a missing recording give the same spoken line. The wording is
            // never shown without its clip.
            if (clip == null)
            {
                Debug.Log($"[MAP] no map for {scene}");
                PathwayToMiririx.Accessibility.Speech.SayUrgentForced("There is no map of this place.");
                return;
            }

            // Must come before _src is used. It returns at once after the first call.
            Ensure();
            _src.clip = clip;
            _src.Play();
            // The subtitle below lasts exactly as long as the clip.
            _playing = clipName;

            // To the subtitles too, for as long as the clip runs.
            PathwayToMiririx.Accessibility.Speech.FireSubtitleOnly(wording, true, "", clip.length);
            Debug.Log($"[MAP] {clipName} ({clip.length:0.0} s)");
        }

        /// <summary>Stop a map in progress: the place it describes has changed.
        /// Runs on every scene load.</summary>
        public static void Stop()
        {
            // The log appears only if something was playing; the name is cleared either way.
            if (_src != null && _src.isPlaying)
            {
                _src.Stop();
                Debug.Log($"[MAP] {_playing} stopped (the place changed)");
            }
            _playing = null;
        }

        /// <summary>
        /// True only while a clip is sounding, and false before the first map.
        /// </summary>
        public static bool IsPlaying => _src != null && _src.isPlaying;

        static (string, string) For(string scene)
        {
            switch (scene)
            {
                case "Castle":
                    // Tells you which floor you are on now: the same key reads
                    // whichever hall the player has reached.
                    var here = UnityEngine.Object.FindFirstObjectByType<CastleHunt>();
                    // With no CastleHunt in the scene, the main hall is read.
                    return here != null && here.Upstairs
                        ? ("Map_Castle_UpperHall", UPPER)
                        : ("Map_Castle_MainHall", LOWER);
                case "CastleApproach": return ("Map_Road", ROAD);
                case "NormalForest":   return ("Map_Forest", FOREST);
                case "Cave":           return ("Map_Cave", CAVE);
                case "EvilForest":     return ("Map_EvilForest", EVIL);

                // Scenes not listed here have no map.
                default:               return (null, null);
            }
        }

        /// <summary>One persistent, non-spatial voice source; any scene load stops the map.</summary>
        static void Ensure()
        {
            // The scene-load hook below is added only on this first creation, so it is never
            // subscribed twice.
            if (_src != null) return;

            var go = new GameObject("[AudioMap]");
            // The source survives scene loads, which is why a load has to stop it explicitly.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _src = go.AddComponent<AudioSource>();
            // Non-spatial: the map sounds the same whichever way the player faces.
            _src.spatialBlend = 0f;
            _src.playOnAwake  = false;
            _src.loop         = false;

            var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "Voice";
            bound.SetBaseline(1f);

            // Stops the map after every load, additive loads included.
            SceneManager.sceneLoaded += (s, m) => Stop();
        }
    }
}

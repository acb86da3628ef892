using UnityEngine;

namespace PathwayToMiririx.Game
{
    // The model a monster wears, picked by scene: the evil forest mixes two
    // skeletons and a werewolf, the cave has its own pair (one of them for
    // the dragon's guardian), and anywhere else it is the werewolf.
    internal readonly struct MonsterLook
    {
        public readonly string File, Attack;
        public readonly float Scale;
        private MonsterLook(string file, string attack, float scale) => (File, Attack, Scale) = (file, attack, scale);

        public static MonsterLook For(string scene, string name = "")
        {
            switch (scene)
            {
                case "EvilForest":
                    // Each spawn rolls fresh: 35% Skeleton_A, 35% Skeleton_B and 30% Lycan.
                    float roll = UnityEngine.Random.value;
                    return roll < .35f ? new MonsterLook("Skeleton_A", "Sword_Attack", 1.05f)
                         : roll < .7f ? new MonsterLook("Skeleton_B", "Sword_Attack", 1.05f)
                         : new MonsterLook("Lycan", "Punch_Cross", 1.05f);
                case "Cave":
                    // Only the name's prefix counts. The default empty name gives the Hellwarden.
                    return name.StartsWith("DragonGuardian")
                         ? new MonsterLook("Tidebreaker", "Sword_Attack", 1f)
                         : new MonsterLook("Hellwarden", "Sword_Attack", 1f);
                default:
                    return new MonsterLook("Lycan", "Punch_Cross", 1.05f);
            }
        }

        // The animation libraries each bestiary model plays from.
        public static readonly string[] Anims =
        {
            "Characters/Anims/UAL1_Standard.glb",
            "Characters/Anims/UAL2_Standard.glb",
        };
    }
}

/*
 * Holds the spoken lessons for the classroom as one lookup from a chapter key to that chapter's
 * full text. Chapter one comes in four versions, one per input device: keyboard, game controller,
 * joystick and mouse. Each version teaches moving and turning with that device's own keys or
 * buttons. Chapters two to six have one version each. Inside every text, paragraphs are separated
 * by a blank line ("\n\n"), so the text can be split into paragraphs on that marker.
 */
using System.Collections.Generic;
namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The class is static and has no methods, so its only work is building the dictionary. That
    /// initializer runs once, before the first access to Text.
    /// </summary>
    public static class ClassroomChapters
    {
        /// <summary>
        /// The dictionary uses the default string comparer, so keys must match exactly, including
        /// case; for example "chapter2" would not find "Chapter2". Reading a missing key through
        /// the indexer throws KeyNotFoundException, while TryGetValue returns false instead. The
        /// entries use index assignments, so a repeated key would quietly replace the earlier text
        /// rather than throw as Add would. readonly only fixes the reference: entries can still be
        /// added, changed or removed at run time. The texts name exact keys and buttons as plain
        /// literals, so any change to the controls has to be copied into these strings by hand.
        /// </summary>
        public static readonly Dictionary<string, string> Text = new()
        {
            ["Chapter1_Keyboard"] =
"I am your teacher, the Jin in Malay superstition. Lord of the unseen. Boss of every ghost that haunts the Malay night. When I snap my fingers, the pontianak holds her tongue and the toyol empties his pockets. I come wrapped in their superstition and folklore through another way, but that's a story for another day. People from the west call me Gini.\n\n" +
"Gini? I'm not the girl Gini! I am a Jin, named like Gin, that rough and tumble alcoholic drink. Yummy yum!\n\n" +
"I see you have paid that greedy, thieving, mischief-making, but brainless, monkey of a ghost. And he took your gold as if you were the servant and he the master. Pathetic. So, pay attention, because I'll only say everything once.\n\n" +
"Why I am teaching you to navigate the Miririx world, I donno, but here goes.\n\n" +
"Up Arrow: one step forward. Down Arrow: one step back. Left Arrow: one step to the left. Right Arrow: one step to the right. Hold any arrow down: run in that direction.\n\n" +
"Hmm! As if I got nothing better to do than to teach a mortal like you. I, who have made sultans weep and warriors wet their sarongs, teaching a creature to press four keys.\n\n" +
"Hurry up! Now try the up arrow key to walk forward. No, not the down arrow key! The up arrow one. The down arrow key makes you walk backwards. You'll bump your head against the wall! You don't have eyes at the back of your head, so don't be too clever... oh no, actually you were walking forward. But I'm the Jin, and your teacher too. I'm entitled to make a mistake or two, but not you.\n\n" +
"Now press the left arrow key, you'll take a right step... erm! I mean, take a right step. Yes, that's right. And wipe that smile off your face. I can smell a smile.\n\n" +
"But a mere mortal like you will have to do lots more running than walking, especially as we have to meet in a fight sometime. So hold any arrow key for as long as you like to run away. From me, for example. Everyone does, in the end. But look out when you are running. You might bang into walls, be scratched by thorns, fall into pits. Hmm! What a sight, eh? Now hold any arrow key to run as far as you can. Come on!\n\n" +
"You see? I warned you! Serves you right. That wall has stood for a thousand years, and it has never met a softer head.\n\n" +
"Now to turn. Q: turn 90 degrees left. Press Q, come on! I said Q, not U! You can't go anywhere with pressing U, silly!\n\n" +
"E: turn 90 degrees right. So press E. Good. Even a blind chicken finds a grain of rice sometimes. Now follow the rest of the list of instructions on your own. I can't waste too much time on you, as I've got lots of Jin things to do, like tempting people to do bad things.\n\n" +
"Alt plus Left Arrow: turn 45 degrees left. Alt plus Right Arrow: turn 45 degrees right. Hold A: turn smoothly to the left. The facing is spoken when you let go. Hold D: turn smoothly to the right. The facing is spoken when you let go. Control plus Left Arrow or Right Arrow: turn 90 degrees, but only when no enemy is near. With an enemy near, the same keys jump sideways.\n\n" +
"Got all of that? No. I can see it leaking out of your ears already. Okay. My job is done. I'll leave you to it then. Till we meet in battle.",

            ["Chapter1_GameController"] =
"I am your teacher, the Jin in Malay superstition. Lord of the unseen. Boss of every ghost that haunts the Malay night. When I snap my fingers, the pontianak holds her tongue and the toyol empties his pockets. I come wrapped in their superstition and folklore through another way, but that's a story for another day. People from the west call me Gini.\n\n" +
"Gini? I'm not the girl Gini! I am a Jin, named like Gin, that rough and tumble alcoholic drink. Yummy yum!\n\n" +
"I see you have paid that greedy, thieving, mischief-making, but brainless, monkey of a ghost. And he took your gold as if you were the servant and he the master. Pathetic. So, pay attention, because I'll only say everything once.\n\n" +
"Why I am teaching you to navigate the Miririx world, I donno, but here goes.\n\n" +
"What is that thing in your hands? Two little sticks, a cross, and buttons all over, like a toad with warts. In my day a mortal held a sword, or held his tongue. Never mind.\n\n" +
"Left stick up: one step forward. Left stick down: one step back. Left stick left: one step to the left. Left stick right: one step to the right. That cross under your thumb, the D-pad, does the same. Hold the left stick any way: run in that direction.\n\n" +
"Hmm! As if I got nothing better to do than to teach a mortal like you. I, who have made sultans weep and warriors wet their sarongs, teaching a creature to wiggle a stick.\n\n" +
"Hurry up! Now push the left stick up to walk forward. No, not down! Up! Pushing it down makes you walk backwards. You'll bump your head against the wall! You don't have eyes at the back of your head, so don't be too clever... oh no, actually you were walking forward. But I'm the Jin, and your teacher too. I'm entitled to make a mistake or two, but not you.\n\n" +
"Now push the left stick to the left, you'll take a right step... erm! I mean, take a right step. Yes, that's right. Left stick, right step. Who made this thing, a toyol?\n\n" +
"But a mere mortal like you will have to do lots more running than walking, especially as we have to meet in a fight sometime. So hold the left stick any way for as long as you like to run away. From me, for example. Everyone does, in the end. But look out when you are running. You might bang into walls, be scratched by thorns, fall into pits. Hmm! What a sight, eh? Now hold the left stick to run as far as you can. Come on! And don't squeeze it so hard, it's not a chicken's neck.\n\n" +
"You see? I warned you! Serves you right. That wall has stood for a thousand years, and it has never met a softer head.\n\n" +
"Now to turn. Left bumper: turn 90 degrees left. That's the button on top, on the left, where your finger is sleeping. Press the left bumper, come on! I said the bumper, not the trigger! You can't go anywhere with pressing the trigger, silly! Ten fingers, and not one of them listens to you.\n\n" +
"Right bumper: turn 90 degrees right. So press the right bumper. Good. Even a monkey gets it right once. Now follow the rest of the list of instructions on your own. I can't waste too much time on you, as I've got lots of Jin things to do, like tempting people to do bad things.\n\n" +
"Hold the View button and press D-pad left: turn 45 degrees left. Hold the View button and press D-pad right: turn 45 degrees right. Hold the right stick to the left: turn smoothly to the left. The facing is spoken when you let go. Hold the right stick to the right: turn smoothly to the right. The facing is spoken when you let go. Hold the X button and push the left stick left or right: turn 90 degrees, but only when no enemy is near. With an enemy near, the same move jumps sideways. And you will want to jump, believe me.\n\n" +
"Got all of that? Of course you haven't. Okay. My job is done. I'll leave you to it then. Till we meet in battle. Bring your little toad.",

            ["Chapter1_Joystick"] =
"I am your teacher, the Jin in Malay superstition. Lord of the unseen. Boss of every ghost that haunts the Malay night. When I snap my fingers, the pontianak holds her tongue and the toyol empties his pockets. I come wrapped in their superstition and folklore through another way, but that's a story for another day. People from the west call me Gini.\n\n" +
"Gini? I'm not the girl Gini! I am a Jin, named like Gin, that rough and tumble alcoholic drink. Yummy yum!\n\n" +
"I see you have paid that greedy, thieving, mischief-making, but brainless, monkey of a ghost. And he took your gold as if you were the servant and he the master. Pathetic. So, pay attention, because I'll only say everything once.\n\n" +
"Why I am teaching you to navigate the Miririx world, I donno, but here goes.\n\n" +
"And what is that? A stick standing up in a box? You look like a man stirring a pot of curry. Fine. Stir.\n\n" +
"Stick forward: one step forward. Stick back: one step back. Stick left: one step to the left. Stick right: one step to the right. The little hat on top of the stick does the same. Hold the stick any way: run in that direction.\n\n" +
"Hmm! As if I got nothing better to do than to teach a mortal like you. I, who have made sultans weep and warriors wet their sarongs, teaching a creature to stir a stick.\n\n" +
"Hurry up! Now push the stick forward to walk forward. No, don't pull it back! Push it forward! Pulling it back makes you walk backwards. You'll bump your head against the wall! You don't have eyes at the back of your head, so don't be too clever... oh no, actually you were walking forward. But I'm the Jin, and your teacher too. I'm entitled to make a mistake or two, but not you.\n\n" +
"Now push the stick to the left, you'll take a right step... erm! I mean, take a right step. Yes, that's right.\n\n" +
"But a mere mortal like you will have to do lots more running than walking, especially as we have to meet in a fight sometime. So hold the stick any way for as long as you like to run away. From me, for example. Everyone does, in the end. But look out when you are running. You might bang into walls, be scratched by thorns, fall into pits. Hmm! What a sight, eh? Now hold the stick to run as far as you can. Come on! Hold it, don't wrestle it. It's a stick, not a crocodile.\n\n" +
"You see? I warned you! Serves you right. That wall has stood for a thousand years, and it has never met a softer head.\n\n" +
"Now to turn. Button three: turn 90 degrees left. Press button three, come on! I said three, not thirteen! You can't go anywhere with pressing thirteen, silly! Can't you count? One, two, three. Even the toyol can count to three, when it's gold.\n\n" +
"Button four: turn 90 degrees right. So press button four. Good. That's one more than three, in case you wondered. Now follow the rest of the list of instructions on your own. I can't waste too much time on you, as I've got lots of Jin things to do, like tempting people to do bad things.\n\n" +
"Hold the trigger and push the stick left or right: turn 90 degrees, but only when no enemy is near. With an enemy near, the same move jumps sideways. That's all the turning your stick knows. A short list, for a short memory.\n\n" +
"Got all of that? Okay. My job is done. I'll leave you to it then. Till we meet in battle. Bring your curry spoon.",

            ["Chapter1_Mouse"] =
"I am your teacher, the Jin in Malay superstition. Lord of the unseen. Boss of every ghost that haunts the Malay night. When I snap my fingers, the pontianak holds her tongue and the toyol empties his pockets. I come wrapped in their superstition and folklore through another way, but that's a story for another day. People from the west call me Gini.\n\n" +
"Gini? I'm not the girl Gini! I am a Jin, named like Gin, that rough and tumble alcoholic drink. Yummy yum!\n\n" +
"I see you have paid that greedy, thieving, mischief-making, but brainless, monkey of a ghost. And he took your gold as if you were the servant and he the master. Pathetic. So, pay attention, because I'll only say everything once.\n\n" +
"Why I am teaching you to navigate the Miririx world, I donno, but here goes.\n\n" +
"A mouse? You brought a mouse to my class? It doesn't even squeak. The cats in the Evil Forest will laugh at you. Keep one hand on it and the other on the keys, if you can manage two hands at once.\n\n" +
"Up Arrow: one step forward. Down Arrow: one step back. Left Arrow: one step to the left. Right Arrow: one step to the right. The wheel on your mouse also steps: roll it up for one step forward, roll it down for one step back. Hold any arrow down: run in that direction.\n\n" +
"Hmm! As if I got nothing better to do than to teach a mortal like you. I, who have made sultans weep and warriors wet their sarongs, teaching a creature to push a mouse.\n\n" +
"Hurry up! Now try the up arrow key to walk forward. No, not the down arrow key! The up arrow one. The down arrow key makes you walk backwards. You'll bump your head against the wall! You don't have eyes at the back of your head, so don't be too clever... oh no, actually you were walking forward. But I'm the Jin, and your teacher too. I'm entitled to make a mistake or two, but not you.\n\n" +
"Now press the left arrow key, you'll take a right step... erm! I mean, take a right step. Yes, that's right.\n\n" +
"But a mere mortal like you will have to do lots more running than walking, especially as we have to meet in a fight sometime. So hold any arrow key for as long as you like to run away. From me, for example. Everyone does, in the end. But look out when you are running. You might bang into walls, be scratched by thorns, fall into pits. Hmm! What a sight, eh? Now hold any arrow key to run as far as you can. Come on!\n\n" +
"You see? I warned you! Serves you right. That wall has stood for a thousand years, and it has never met a softer head.\n\n" +
"Now to turn. Move the mouse left or right: turn smoothly. The facing is spoken when the mouse rests. Move it to the left, come on! I said left, not right! You can't go anywhere without knowing your left from your right, silly! And gently! You are turning your head, not chasing the mouse round the kitchen. Now you're spinning like a top. Stop it, you're making me dizzy, and I don't even have a stomach.\n\n" +
"Q: turn 90 degrees left. E: turn 90 degrees right. So press E. Good. Now follow the rest of the list of instructions on your own. I can't waste too much time on you, as I've got lots of Jin things to do, like tempting people to do bad things.\n\n" +
"Alt plus Left Arrow: turn 45 degrees left. Alt plus Right Arrow: turn 45 degrees right. Hold A: turn smoothly to the left. The facing is spoken when you let go. Hold D: turn smoothly to the right. The facing is spoken when you let go. Control plus Left Arrow or Right Arrow: turn 90 degrees, but only when no enemy is near. With an enemy near, the same keys jump sideways.\n\n" +
"Got all of that? Okay. My job is done. I'll leave you to it then. Till we meet in battle. Leave the mouse at home, I might eat it.",

            ["Chapter2"] =
"So. You crawled back. Sit. Sit straight! You are in the presence of the Jin, lord of every spirit that walks, floats, creeps or drips in the Malay night. The pontianak combs her hair when I pass. The toyol hides his stolen coins when I cough. Kings have fainted at the sight of my shadow. And you? You get a lesson. Count yourself lucky. Most mortals only get a funeral.\n\n" +
"Chapter two. The keys that do not fight. These are the keys for asking questions, because a mortal like you knows nothing, and must ask about everything.\n\n" +
"H: help, for wherever you happen to be lost. You will wear that key out.\n\n" +
"M: the map of the place you are in, played to your ears. Tab: your score. A small number. A short listen. L: your energy, in percent. L for life, what little you have of it. F: whether you need food. As if your stomach doesn't shout it already.\n\n" +
"G: your gold. And when a gang stands in your road with its hand out, G pays them. Paying for protection. Now that is a custom I respect.\n\n" +
"U: everything you carry, and how many. C: your supplies, to eat, to drink and to heal.\n\n" +
"Enough listening. Do something. Press L, and hear how much life is left in you. That was K! I said L! Are your fingers made of banana? Oh. It was L. The key was dusty. My eyes are ten thousand years old, they have earned a rest. Yours have no excuse.\n\n" +
"Now press G. Count your gold. Is that all? The toyol robbed you blind, and you thanked him for it! I have seen beggars' bowls heavier than your pouch.\n\n" +
"Press U. Let us all hear what treasures you carry. Hm. I have found more in a dead man's pocket.\n\n" +
"Now, for when you are bleeding and have no time for menus. Alt plus F: eat a fruit, at once. Alt plus W: drink water. Alt plus P: a medicinal plant. Alt plus U: a medicinal fungus. Yes, a fungus. You will kiss that fungus when I am finished with you.\n\n" +
"P: pause. The whole world stops and waits for you. Nobody ever paused for me. While it is paused, S saves your game. Escape opens the same door without pausing first. And T brings you back to this class from anywhere in the game. But not in the middle of a fight. No running to teacher when the teeth come out.\n\n" +
"One more. Backslash, or a single tap of the Control key: it silences the voice that is speaking. Try it. Go on. Not while I am speaking! Nobody silences the Jin! Emperors have tried. Holy men have tried. They are dust, and I am still talking! Hmph. It works. Do not do that again.\n\n" +
"That is chapter two. You have learned how to ask for help, count your coins, and eat a fungus. Truly, a hero is born. Now go away. I have a kingdom of ghosts to run, and you are sitting in my light.",

            ["Chapter3"] =
"You again. Three times now the Jin, master of the unseen, boss of every ghost from the mangrove to the mountain, has lowered himself to this chair for you. I have cursed whole villages in less time than it takes you to find a key.\n\n" +
"Chapter three. The castle. Listen well, because I will not hold your hand in there. I will not even hold your coat.\n\n" +
"The castle has two halls, one above the other. In each hall there are passages, at the north, the south, the east and the west. Each passage leads down a short corridor to a dungeon. In the middle of the hall stands a stone tower, and inside the tower, the staircase.\n\n" +
"The main hall first. Four dungeons, four prizes: two bags of gold, twenty coins in each, and two bows, ten arrows with each. One prize to a dungeon, and never in the same place twice. Each one calls to you with its own sound. Follow the sound, walk to it, and it is yours. Even you can walk towards a noise. I hope.\n\n" +
"But two of them are not alone. A castle rat runs off with one of the bags. It runs along the walls, round and round and round. Chase its tail, and you will chase it until you are as old as I am. Cut across the room. Meet it face to face. Use the lump on top of your neck.\n\n" +
"And an old hound lies beside one of the bows. Go to him calmly. One step at a time. Facing him. Do not run! I know running is the only thing I have taught you to do well, but not here.\n\n" +
"Show me. Walk forward, one step at a time. One. Two. I said walk! That was a run! The hound has eaten you twice already! Hm. No. You were walking. I blinked. When the Jin blinks, a hundred years go by. Carry on.\n\n" +
"When all four prizes are in your hands, and only then, the staircase lets you climb. Twenty stairs. Up Arrow climbs one stair. Down Arrow steps back down.\n\n" +
"Now, my favourite part. One climb in five, a trapdoor is waiting on one of those stairs. Nobody tells you which. Nobody tells you whether. I would have put one on every stair, but nobody asked me.\n\n" +
"Hold Control and press Up Arrow, and you leap over the next two stairs. One leap in each climb, no more. If the staircase answers, \"You cannot leap here,\" then it is safe. Walk up like the ordinary fool you are. But if it lets you leap, the trap is real, and which two stairs you jump is your gamble. Mortals love a gamble. That is how the toyol got your gold.\n\n" +
"Step on the trap, and you fall, all the way back to the start of the main hall, and it costs you points, more each time. Fall a fourth time, and you die, and your whole game begins again. I will be listening for the thud. Leap clean over the trap, and you earn two thousand points. Do not expect applause.\n\n" +
"Practise. Hold Control and press Up Arrow. Leap! You call that a leap? My grandmother leaps higher than that, and she has been dead four thousand years. Again! Better. Barely.\n\n" +
"The upper hall. Five dungeons, because the top of the tower is one of them. Five prizes: a lame horse, a plain sword, a net, a small bag of medicine, and the sword of the elders. A lame horse. They saw you coming. The elders' sword will not let itself be taken until the other four are yours. So do not stand there grabbing at it like a toyol at a purse. And when you do take it... no. I will not spoil it. I want to hear you scream.\n\n" +
"Twelve thousand points wait in that castle. Six thousand in each hall. You will leave half of them behind. Your kind always does.\n\n" +
"That is the castle. Four prizes, a staircase that may kill you, five more prizes, and out. My part is done. The Jin has given you three chapters of his eternity, and you will pay for every one of them when we meet in battle. Next, they are sending the toyol back to teach you. Hold on to your pouch. Now get out of my chair's sight.",

            ["Chapter4"] =
"Hello again! Remember me? The big boss threw me out like a rotten durian. Thrown! Me! And now he says, \"Toyol, go teach the mortal to fight.\" Why me, ah? Because I am small? Small, but I have beaten up bigger fools than you. And cheaper ones. No, wait. Nobody is cheaper than you.\n\n" +
"Okay lah. Chapter four. The Normal Forest, and fighting. Listen properly. I am not paid enough for this. Actually, I am not paid at all. We will talk about that later.\n\n" +
"The forest is big, and things come at you. Sometimes a few seconds apart, sometimes a minute. You never know when. That is the fun part. Fun for us.\n\n" +
"First, your sword. Tap the left Shift key: swing to the left. Tap the right Shift key: swing to the right. Space: swing straight in front. Left, right, front. Three directions. Even you have enough fingers.\n\n" +
"Now do it! Tap left Shift! Aiyo, that was the right one! Oh. It was the left. From down here, your left looks like your right. You try being this short.\n\n" +
"Now the bow. Space shoots an arrow straight ahead. Hold Down Arrow and press Space: it flies further. Hold Up Arrow and press Space: it falls nearer. Hold the left or the right Control key and press Space: it flies to that side. Ten arrows only, ah. Don't spray them about like a drunk uncle at a wedding.\n\n" +
"Something drops on you from the trees? Page Up: stab upwards. Something under your feet? Page Down: stab downwards. And Control plus T throws the weapon in your hand. Then you have no weapon. Clever, clever.\n\n" +
"W opens your weapons, to choose one. The number keys along the top choose one quickly: one, two and three for the swords, seven for the bow. N swings the net, if you have one.\n\n" +
"Now, the important part: not dying. When something swings at you, step aside: Left Arrow, Right Arrow, or Down Arrow to step back. Or jump: Control plus an arrow. Control plus Down Arrow dives. Dodge! Now! Left! Too slow! Dead! Okay, okay, not dead. You moved. But in my heart, you are dead.\n\n" +
"And when a gang stands in your way and asks for gold, you have two choices. Press G and pay. Good choice. Very good choice. Or swing your sword, and then it is a fight. Stingy and stupid.\n\n" +
"Last thing. Somewhere in the forest there is a big, big bottle. If you find it, B swings it at the nearest toyol. Hold B and press Space, and it swings straight ahead. But you don't want it. Very heavy. Very ugly. Leave it there. Leave it, lah.\n\n" +
"Finish already. That was a lot of teaching. You still have a few coins, yes? For the teacher? No? After everything I did for you? Stingy mortal! I hope the gang takes it all! Humph!",

            ["Chapter5"] =
"So. Another one. I am the penunggu. The one who waits. The guardian of the village ground. I was keeping this soil before your grandfather's grandfather learned to walk upright, and I will be keeping it long after you are fertiliser for it.\n\n" +
"They tell me I must teach you. Me. Teach a trespasser how to escape my own village. The world has gone mad. Sit still. Do not touch anything. You people always touch things.\n\n" +
"Chapter five. The village chase. In the Normal Forest there are villages, each behind its fence. While the village sleeps on its ground, touch that fence and you are sent back to the start of the forest. That is me being polite.\n\n" +
"Then the ground shakes. Half a minute of it. The land breaks, and the village rises into the air, fence and all. And then it comes for you. Three and a half minutes. It is the policeman. You are the thief.\n\n" +
"Now the fence is not polite. If it touches you, or you touch it, you die. Do not hide behind a tree. The village floats straight through trees. Do not hide behind a boulder. It floats through boulders. It turns when you turn. It follows when you run. I designed it with your kind in mind.\n\n" +
"Listen, since I am made to say it. The village circles you, and it closes in. Then you hear the wood creak, and the fence lunges. That is your moment. Step aside or jump aside, and it misses. Then it swings out wide, and comes again a few breaths later. Again, and again, until its time is done.\n\n" +
"Show me. I am the fence. I creak. I lunge. Move! Dead. You stood there like a fence post. I have fence posts with quicker wits. Hm. You did move. A little. It was luck. My posts do not rely on luck.\n\n" +
"In fair weather, two villages rise, one after the other, with a rest between them to carry on your hunting. In the rain or the snow, only one, and nobody tells you which, or when.\n\n" +
"Escape, and there is a reward. In fair weather, fifteen bags of gold for each village you escape. Escape both, and it is fifty thousand points, a wand and a sword. In the rain or the snow, the one village gives thirty bags of gold, twenty-five thousand points, two swords and two wands. Paid from my village's ground. Thieves, rewarded. I said the world had gone mad.\n\n" +
"And one more thing, which I tell you only because I am ordered to. There is one tree in the forest that can be climbed. One. A different tree in every game. Now and then, for a moment, it shows itself and sounds clearly. Find it, touch it, and you are up, out of the village's reach, and the whole reward is yours. Up a tree. Like a frightened cat. It suits you.\n\n" +
"That is all. I have guarded this ground through floods and wars and three hundred monsoons, and today I was made a schoolteacher. Go. And wipe your feet when you leave my ground.",

            ["Chapter6"] =
"Oh... a visitor. Come closer, sayang. Don't be shy. I am the Pontianak. They say that when you smell frangipani in the night, I am near. And when my laugh sounds far away, I am right behind you. But today I am only your teacher. Such a waste of a lovely evening.\n\n" +
"Chapter six. The cave. Do try to keep up. I do not repeat myself, and I do not like slow men. I do not like quick ones either.\n\n" +
"When your time in the forest runs out, you are sent to the cave, with whatever you managed to gather. In your case, not much, I hear. You arrive below a long cliff. Somewhere in that cliff is the cave's mouth, in a different place every game. You find it by the cold draught that breathes out of it. Follow the cold, sayang. You followed me in here easily enough.\n\n" +
"Between you and the cliff: tall boulders, thorn bushes, and deep pits. Fighting beside a pit is dangerous for both of you. A monster that springs at you and lands in the pit is gone. One that lands in the thorns is torn. And so are you, if you are the clumsy one. I would not bet on you.\n\n" +
"Eight monsters guard the mouth. No more than two fight you at a time. The rest prowl, and wait their turn. So well mannered. Wound one, and it backs away, then comes back. The mouth stays shut until all eight are dead. All eight. Count on your fingers, if you still have them all.\n\n" +
"Show me how you fight beside a pit. Step left. Now swing. Not into the pit, you fool! Oh. You did not fall. How disappointing. I was looking forward to the sound.\n\n" +
"Inside is the hall. Along its walls, in the nooks, things lie hidden, each one whispering faintly in the draught: bags of gold, bottles for catching spirits, a score of music, and... hammers and nails. We will not discuss what the nails are for. Ever.\n\n" +
"Beyond the hall, the lair. Two dragons, and their two guardians. One guardian fights at a time; wound it, and the other steps in. While either guardian lives, no weapon of yours can bite a dragon. So do not waste your arrows showing off. The score of music puts a dragon to sleep. Press I to wave it. Asleep, it stays so for only a few minutes, then it wakes, and it wakes cross. Once both guardians are dead, a dragon can be killed, asleep or awake.\n\n" +
"When every dragon is dead or sleeping, the tunnel opens. A long walk in the dark, a hundred metres, and at its end the way splits in three. Only one leads on. I know which. I shall not tell you. A girl must keep some secrets.\n\n" +
"There. That is the cave. You listened quite nicely, for a man. Where the tunnel ends, my forest begins. The Evil Forest. I shall be waiting for you there, sayang, and I will not be your teacher then.",
        };
    }
}

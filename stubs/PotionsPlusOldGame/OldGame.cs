// Stand-in for the game's classes as an older game version had them, which the PotionsPlus stand-in
// is compiled against: the members it calls, Player.RaiseSkill(string, float) since gone.
public class Player
{
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public void RaiseSkill(string skill, float value) { }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Cooking, Farming }
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false) { }
    }

    public void AddString(string text) { }
}

/*
 * Saves a robot's settings and runtime state as binary. Its program, state and timers are
 * flattened into plain fields rather than given write methods of their own. Write and Read must
 * keep the same order: type, owner, energy, active flag, parking, the program's three fields, the
 * state target, an optional target position, processor time, equipment inventories, timers and the
 * timer time. Read assigns every field and replaces each list and object with a new one, so it can
 * be called on a Robot that is already in use.
 */
using System.Collections.Generic;
using System.IO;

namespace ZData
{
    // The robot part of a unit: its item type, owner, energy, equipment slots (one inventory each),
    // program, state, parking place and timers (switch on/off in turn).
    public class Robot
    {
        public int robotType;
        public uint userId;
        public float energy;
        public bool isActivate;
        public Vector2w parking = new Vector2w(-1, -1);
        public RobotProgram program = new RobotProgram();
        public RobotState state = new RobotState();
        public List<Inventory> Equipment = new List<Inventory>();
        public List<RobotTimer> timers = new List<RobotTimer>();
        public double timeTimer;

        public void Write(BinaryWriter writer)
        {
            writer.Write(robotType);
            writer.Write(userId);
            writer.Write(energy);
            writer.Write(isActivate);
            GameUtil.WriteVector2w(writer, parking);
            writer.Write(program.itemType);
            writer.Write(program.zoneSource);
            writer.Write(program.zoneTarget);
            writer.Write((int)state.target);
            writer.Write(state.targetPos != null);
            // The target position is optional and sits behind a bool flag.
            if (state.targetPos != null) GameUtil.WriteVector2w(writer, state.targetPos);
            writer.Write(state.processorTime);
            writer.Write(Equipment.Count);
            for (int i = 0; i < Equipment.Count; i++) Equipment[i].Write(writer);
            writer.Write(timers.Count);
            // Each timer is saved as its time followed by its active flag.
            for (int i = 0; i < timers.Count; i++)
            {
                writer.Write(timers[i].time);
                writer.Write(timers[i].isActivate);
            }
            writer.Write(timeTimer);
        }

        // version: the save's bot version (Unit.Read reads a robot from version 2 on; this layout is the only one).
        public void Read(BinaryReader reader, int version)
        {
            robotType = reader.ReadInt32();
            userId = reader.ReadUInt32();
            energy = reader.ReadSingle();
            isActivate = reader.ReadBoolean();
            parking = GameUtil.ReadVector2w(reader);
            program = new RobotProgram { itemType = reader.ReadInt32(), zoneSource = reader.ReadInt32(), zoneTarget = reader.ReadInt32() };
            state = new RobotState { target = (RobotTarget)reader.ReadInt32() };
            // state was just recreated, so a false flag leaves targetPos as the new RobotState has
            // it.
            if (reader.ReadBoolean()) state.targetPos = GameUtil.ReadVector2w(reader);
            state.processorTime = reader.ReadDouble();
            Equipment = new List<Inventory>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Inventory inv = new Inventory();
                // Equipment inventories are read with GameConst.mapVersion, not the version
                // argument, so their layout follows the current map format whatever bot version is
                // passed in.
                inv.Read(reader, GameConst.mapVersion);
                Equipment.Add(inv);
            }
            timers = new List<RobotTimer>();
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                timers.Add(new RobotTimer { time = reader.ReadSingle(), isActivate = reader.ReadBoolean() });
            timeTimer = reader.ReadDouble();
        }
    }
}

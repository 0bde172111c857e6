/*
 * Fixes the shared terms of the Contours pipe protocol: the pipe name, a message size limit, wait
 * times, the name string of each tool, and the tools/list entries built from those names. Each
 * tool's description and JSON Schema input are strings joined together when the type is first
 * used, and many of them splice in other tools' name constants, so a renamed constant changes both
 * the name a client calls and every description that points to it. PushTool describes one entry,
 * and PushReply carries one answer with optional PushImage pictures. All three set their
 * properties only in their constructors, so an instance keeps the values it was built with.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyreNia.Push {
    /// <summary>
    /// The protocol between Contours and the tools it offers to Claude: the named pipe, its limits and the tools.
    /// </summary>
    public static class PushProtocol {
        /// <summary>The protocol version.</summary>
        public const int Version = 3;

        /// <summary>The name prefix of the named pipe: Prefix + the Contours process id.</summary>
        public const string PipePrefix = "Contours.Push.";

        /// <summary>The largest message, in characters.</summary>
        public const int MaxMessageChars = 32 * 1024 * 1024;

        /// <summary>How long a tool waits for Contours to answer before saying it isn't responding.</summary>
        public const int RequestWaitMs = 30000;

        /// <summary>The protocol's tools, their names as MCP calls them.</summary>
        public const string Status = "contours_status";
        /// <summary>
        /// These names are the strings a client sends to call a tool, so a change breaks any caller
        /// that uses the old spelling. GetProject is also joined into CsvRules at compile time,
        /// which works only because both are const, and into the get_show, simulate_show and
        /// run_show texts.
        /// </summary>
        public const string GetProject = "get_project";
        /// <summary>
        /// Used only as get_show's own name: no other description or schema here refers to it.
        /// </summary>
        public const string GetShow = "get_show";
        /// <summary>
        /// check_show's name appears in push_show's description, which says a push runs the same
        /// checks first.
        /// </summary>
        public const string CheckShow = "check_show";
        /// <summary>
        /// push_show's name appears in check_show's description, which says check_show reports the
        /// problems that would stop a push. The two tools refer to each other.
        /// </summary>
        public const string PushShow = "push_show";
        /// <summary>
        /// start_contours is named in contours_status's description as the way to start a closed
        /// Contours. Its schema is the only one in Tools without the contours argument, since no
        /// running Contours may exist yet to choose from.
        /// </summary>
        public const string StartContours = "start_contours";
        public const string SimulateShow = "simulate_show";
        /// <summary>
        /// stop_show is named in the simulate_show and run_show descriptions as the way to end what
        /// they start.
        /// </summary>
        public const string StopShow = "stop_show";
        /// <summary>
        /// run_show is the only tool built with destructive set to true. Its description is also
        /// the only one that includes the two wait times, turned into text with ToString when Tools
        /// is built.
        /// </summary>
        public const string RunShow = "run_show";
        public const string NewProject = "new_project";
        public const string OpenProject = "open_project";
        /// <summary>
        /// save_project is named in the new_project and open_project descriptions, which tell the
        /// client to save first when the open project has unsaved changes.
        /// </summary>
        public const string SaveProject = "save_project";
        /// <summary>
        /// set_axis is joined into new_project's description through this constant. get_project's
        /// description writes the same name as literal text, so a rename must be made in both
        /// places.
        /// </summary>
        public const string SetAxis = "set_axis";
        /// <summary>
        /// get_model's name is joined into the get_model_picture and get_rig_format texts as the
        /// source of the part ids they use.
        /// </summary>
        public const string GetModel = "get_model";
        public const string GetModelPicture = "get_model_picture";
        /// <summary>
        /// get_rig_format's name is joined into the rig property descriptions of the check_rig and
        /// push_rig schemas. get_model's description spells the name out as literal text instead.
        /// </summary>
        public const string GetRigFormat = "get_rig_format";
        /// <summary>
        /// check_rig is joined into push_rig's description as the check a push runs first.
        /// get_rig_format's description names check_rig and push_rig as literal text.
        /// </summary>
        public const string CheckRig = "check_rig";
        /// <summary>
        /// push_rig is joined into the check_rig and push_model descriptions. check_rig's text
        /// tells the client to check again before pushing, and push_model's says push_rig's models
        /// list places an added model.
        /// </summary>
        public const string PushRig = "push_rig";
        public const string PushModel = "push_model";

        /// <summary>How long Contours waits for Run or Cancel on its run question.</summary>
        public const int RunAnswerSeconds = 150;

        /// <summary>How long run_show waits for that answer before it replies.</summary>
        public const int RunReplySeconds = 40;

        /// <summary>The optional argument choosing which running Contours a tool asks.</summary>
        public const string ContoursArgument = "contours";

        /// <summary>
        /// This is a single schema property, `"contours": {...}`, with no braces around it and no
        /// comma on either side. Each schema that uses it must supply its own separating comma and
        /// the enclosing "properties" object. Every tool in Tools except start_contours puts it
        /// last in its properties. It is not listed as required anywhere, which keeps it optional.
        /// </summary>
        private const string ContoursProperty = "\"" + ContoursArgument + "\": "
            + "{\"type\": \"integer\", \"description\": \"The process id of the Contours to use, from "
            + Status + ". Needed only when more than one Contours is running.\"}";

        /// <summary>
        /// check_show and push_show share this text, so both state the same CSV format. Each caller
        /// appends a sentence after it that starts with a space, because the text ends on a full
        /// stop with no trailing space. Its mention of GetProject keeps the column headers tied to
        /// the axis names get_project reports.
        /// </summary>
        private const string CsvRules =
            "The CSV: the first column is 'Time (s)', then one column for each axis it moves, headed "
            + "with the axis's name exactly as " + GetProject + " gives it (any of the axes, each once); "
            + "a row every interval from 0 (the interval in whole milliseconds, at least 0.01 s); values "
            + "in each axis's own unit, with '.' as the decimal point and no thousands separators.";

        /// <summary>The file holding the path of the Contours program that last ran.</summary>
        public static string ExeNotePath() {
            // LocalApplicationData resolves to a per-user local folder, so each user of the PC has
            // a separate note. The method only joins the path: it neither creates the folders nor
            // reads or writes the file, and it rebuilds the path on every call.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Weldeto", "CyreNia", "Push", "contours-exe.txt");
        }

        /// <summary>The name of the Contours process id's pipe.</summary>
        public static string PipeName(int processId) {
            // For example, process id 4120 gives "Contours.Push.4120". A tool can find the pipe of
            // a Contours whose process id it knows by joining that id to PipePrefix.
            return PipePrefix + processId.ToString();
        }

        /// <summary>The tools, in the order tools/list reports them.</summary>
        public static readonly IList<PushTool> Tools = new PushTool[] {
            new PushTool(Status, "Contours status",
                "Says whether Contours is running on this PC and, for each running Contours: its process " +
                "id, version and protocol version, the open project and its file, whether it has unsaved " +
                "changes, whether it accepts shows from Claude (the tick in Contours' Options, AI tab), " +
                "and whether it lets Claude run shows on the motors, whether it is busy " +
                "(recording, editing a take, running a test, or a dialog is open), and what is playing " +
                "(Simulate, or a show on the motors). Call it first. With Contours closed, " +
                StartContours + " starts it.",
                "{\"type\": \"object\", \"properties\": {" + ContoursProperty + "}}",
                true),
            new PushTool(GetProject, "Contours project",
                "The open Contours project: each axis (one motor each) with its unit, the default range to " +
                "use when the user gives no size, the motor's top speed and how many rows its motor holds; " +
                "what each axis means; the rigged 3-D model, if the project has one; and the project's " +
                "shows with their lengths, intervals and the axes that have takes; and each axis's motor: " +
                "linked or not, connected, enabled and where it is. A show you make names these axes " +
                "exactly. A project with no axes gets them from set_axis.",
                "{\"type\": \"object\", \"properties\": {" + ContoursProperty + "}}",
                true),
            new PushTool(GetShow, "Read a Contours show",
                "One show's takes as CSV: 'Time (s)', then a column for each axis that has a take, a row "
                + "every interval from 0, at the show's most common interval. Use it to make a changed "
                + "version of a show, which you then push as a new show. A long show doesn't fit in an "
                + "answer: give a path and Contours writes the CSV to that file on this PC instead.",
                "{\"type\": \"object\", \"properties\": {\"show\": {\"type\": \"string\", "
                + "\"description\": \"The show's name, as " + GetProject + " lists it.\"}, "
                + "\"path\": {\"type\": \"string\", "
                + "\"description\": \"Optional: a .csv file on this PC to write the takes to, instead of "
                + "returning them.\"}, " + ContoursProperty + "}, "
                + "\"required\": [\"show\"]}",
                true),
            new PushTool(CheckShow, "Check a show",
                "Checks a show CSV with Contours' own checks, without adding it. Returns the problems that would stop " + PushShow + " (fix them and check " +
                "again), and notes: an axis faster than its motor's top speed, a show longer than a motor " +
                "holds, or past an axis's travel on the rigged model. Notes don't stop a push. " + CsvRules +
                " Give the CSV as text, or the path of a .csv file on this PC.",
                "{\"type\": \"object\", \"properties\": {\"csv\": {\"type\": \"string\", \"description\": "
                + "\"The show as CSV text.\"}, \"path\": {\"type\": \"string\", "
                + "\"description\": \"Instead of csv: the full path of a .csv file on this PC.\"}, "
                + ContoursProperty + "}}",
                true),
            new PushTool(PushShow, "Add a show to Contours",
                "Adds a show to the open Contours project as a new show, named as asked (made unique: "
                + "'Circle', 'Circle 2'). Contours checks it first, as " + CheckShow + " does, and refuses "
                + "it with the problems when it fails: fix them and push again. Nothing in the project is "
                + "replaced, and the show never runs: the user starts it in Contours. " + CsvRules
                + " Give the CSV as text, or the path of a .csv file on this PC.",
                "{\"type\": \"object\", \"properties\": {\"name\": {\"type\": \"string\", \"description\": "
                + "\"The new show's name.\"}, \"csv\": {\"type\": \"string\", \"description\": "
                + "\"The show as CSV text.\"}, \"path\": {\"type\": \"string\", "
                + "\"description\": \"Instead of csv: the full path of a .csv file on this PC.\"}, "
                + ContoursProperty + "}, \"required\": [\"name\"]}",
                false),
            new PushTool(StartContours, "Start Contours",
                "Starts Contours on this PC when it isn't running, and waits until it answers (up to 90 s): " +
                "the Contours that last ran here, else the installed one. It starts with an empty, " +
                "never-saved project unless project names a .cntp file to open. With Contours already " +
                "running it starts no second one: it opens project there (refused while the open project " +
                "has unsaved changes) or returns " + Status + ".",
                "{\"type\": \"object\", \"properties\": {\"project\": {\"type\": \"string\", \"description\": "
                + "\"Optional: the full path of a .cntp project file on this PC to open.\"}}}",
                false),
            new PushTool(SimulateShow, "Simulate a show",
                "Plays a show on screen in Contours, from a time: Contours goes to its Shows tab, and the " +
                "time cursor, the 3-D model pane, the path view and the show's video follow. No motor " +
                "moves. A Simulate already playing stops first. It ends at the show's end, or with " +
                StopShow + ".",
                "{\"type\": \"object\", \"properties\": {\"show\": {\"type\": \"string\", \"description\": "
                + "\"The show's name, as " + GetProject + " lists it.\"}, \"from\": {\"type\": \"number\", "
                + "\"description\": \"Optional: the time to start from, in seconds (default 0).\"}, "
                + ContoursProperty + "}, \"required\": [\"show\"]}",
                false),
            new PushTool(StopShow, "Stop the show",
                "Stops what is playing in Contours: Simulate, a show running on the motors, or a run still " +
                "moving the motors to its start. Always available, even when Contours doesn't accept other " +
                "requests from Claude.",
                "{\"type\": \"object\", \"properties\": {" + ContoursProperty + "}}",
                false),
            new PushTool(RunShow, "Run a show on the motors",
                "Runs a show on the motors, from a time, once the person at Contours agrees. Contours asks " +
                "them on its screen, naming the show, the axes that will move and those that won't, and how " +
                "far each motor is from its start, and waits up to " + RunAnswerSeconds.ToString()
                + " s for Run or Cancel: tell the user to look at Contours. A motor away from its start moves there first at its Run To speed. Needs Contours' Options, AI "
                + "tab, 'Let Claude run shows on the motors'. Use it only when the user asks for the motors to "
                + "run. It answers once the person has answered (the run under way, or cancelled), or after "
                + RunReplySeconds.ToString() + " s while Contours is still asking: then call " + Status
                + ", whose Run question line says how it was answered. " + StopShow + " stops a run.",
                "{\"type\": \"object\", \"properties\": {\"show\": {\"type\": \"string\", \"description\": "
                + "\"The show's name, as " + GetProject + " lists it.\"}, \"from\": {\"type\": \"number\", "
                + "\"description\": \"Optional: the time to start from, in seconds (default 0).\"}, "
                + ContoursProperty + "}, \"required\": [\"show\"]}",
                false, true),
            new PushTool(NewProject, "New project",
                "Makes a new, empty project in Contours: no axes, no shows, never saved. Refused while the " +
                "open project has unsaved changes: ask the user whether to save it (" + SaveProject
                + ") first; Contours never throws work away for Claude. Add axes with " + SetAxis + ".",
                "{\"type\": \"object\", \"properties\": {" + ContoursProperty + "}}",
                false),
            new PushTool(OpenProject, "Open a project",
                "Opens a Contours project file (.cntp) by its full path on this PC. Refused while the open " +
                "project has unsaved changes: ask the user whether to save it (" + SaveProject + ") first.",
                "{\"type\": \"object\", \"properties\": {\"path\": {\"type\": \"string\", \"description\": "
                + "\"The full path of the .cntp file.\"}, " + ContoursProperty + "}, \"required\": [\"path\"]}",
                false),
            new PushTool(SaveProject, "Save the project",
                "Saves the open project: to its own file, or with path as that .cntp file (a full path "
                + "whose folder exists), which then becomes its file. Never overwrites a file other than "
                + "the project's own. A project that has never been saved needs a path.",
                "{\"type\": \"object\", \"properties\": {\"path\": {\"type\": \"string\", \"description\": "
                + "\"Optional: the full path of the .cntp file to save as.\"}, " + ContoursProperty + "}}",
                false),
            new PushTool(SetAxis, "Add or change an axis",
                "Adds an axis to the open project, or changes the one with that name. An axis is one motor. "
                + "motor_turns and distance set its gearing: motor_turns turns of the motor move it distance "
                + "units (1 and 5 for a 5 mm lead screw in mm; 10 and 360 for a 10:1 gearbox in deg). Both "
                + "are positive; invert makes positive the motor's other way. An axis that has a take in any "
                + "show keeps its unit, gearing and invert, because changing them would rescale its takes; "
                + "its name, decimals and description can still change. A new axis without gearing turns 1 "
                + "unit a motor turn. Contours links a motor to an axis in its Connections panel, never "
                + "through Claude, and an axis is deleted in Contours.",
                "{\"type\": \"object\", \"properties\": {\"name\": {\"type\": \"string\", \"description\": "
                + "\"The axis to add or change.\"}, \"new_name\": {\"type\": \"string\", \"description\": "
                + "\"Optional: a new name for it.\"}, \"unit\": {\"type\": \"string\", \"description\": "
                + "\"Optional: its unit, as shown ('mm', 'deg').\"}, \"motor_turns\": {\"type\": \"number\", "
                + "\"description\": \"Optional, with distance: motor turns for distance units.\"}, "
                + "\"distance\": {\"type\": \"number\", \"description\": "
                + "\"Optional, with motor_turns: units moved by motor_turns motor turns.\"}, "
                + "\"invert\": {\"type\": \"boolean\", \"description\": "
                + "\"Optional: positive is the motor's other way.\"}, \"decimals\": {\"type\": \"integer\", "
                + "\"description\": \"Optional: decimals its positions show, 0 to 6.\"}, "
                + "\"description\": {\"type\": \"string\", \"description\": "
                + "\"Optional: what the axis moves, in the user's words.\"}, "
                + ContoursProperty + "}, \"required\": [\"name\"]}",
                false),
            new PushTool(GetModel, "Contours model",
                "The open project's 3-D model and its rig, as Contours' own Model window AI is told them: "
                + "the model and its size, the models of a rig of several, the motor axes, the current rig "
                + "as rig.json, what each axis does to it now, the assembly's mates, and the parts table "
                + "(each part's id, name, body, box in mm and largest cylinders: pins and holes). Rig.json "
                + "names parts by these ids, which stay the same while the same model is loaded. Contours "
                + "opens its Model window if the model isn't loaded. With path, it also writes scene.json "
                + "there: every part's cylinders and holes, for working out joints. Read get_rig_format "
                + "before writing a rig.",
                "{\"type\": \"object\", \"properties\": {\"path\": {\"type\": \"string\", \"description\": "
                + "\"Optional: a .json file on this PC to write scene.json to.\"}, " + ContoursProperty + "}}",
                true),
            new PushTool(GetModelPicture, "Picture of the model",
                "A picture of the open project's 3-D model as its rig places it now: view ids (the default: "
                + "3-D, each part tinted with its id printed, the ids " + GetModel + " lists), model (3-D in "
                + "its own colours), front or top (tinted with ids). Contours opens its Model window if the "
                + "model isn't loaded.",
                "{\"type\": \"object\", \"properties\": {\"view\": {\"type\": \"string\", \"enum\": "
                + "[\"ids\", \"model\", \"front\", \"top\"], \"description\": "
                + "\"Which picture (default ids).\"}, " + ContoursProperty + "}}",
                true),
            new PushTool(GetRigFormat, "Rig format",
                "How to write rig.json, the rig check_rig and push_rig take: bodies (parts that move together, by the ids " + GetModel + " lists), the joint types and what each needs, "
                + "limits, drives (an axis, a mix of axes, following another joint, passive), the models of a rig of several, "
                + "cables and the assembly's mate drives. The same reference Contours' own "
                + "Model window AI works from.",
                "{\"type\": \"object\", \"properties\": {" + ContoursProperty + "}}",
                true),
            new PushTool(CheckRig, "Check a rig",
                "Checks a rig.json with Contours' own solver against the open model, without changing "
                + "anything: the problems (parts that aren't there, joints that lock, a drive that moves "
                + "nothing, an axis that can't reach its ends, a cable that would stretch) and what each "
                + "axis does to the model, and up to 4 poses to try (each an object of axis name to "
                + "value). Fix what it finds and check again before " + PushRig + ". Give the rig as rig "
                + "(the JSON) or path (a .json file on this PC).",
                "{\"type\": \"object\", \"properties\": {\"rig\": {\"type\": \"object\", "
                + "\"description\": \"The rig.json, as " + GetRigFormat + " describes it.\"}, "
                + "\"path\": {\"type\": \"string\", \"description\": \"Instead of rig: a .json file on this "
                + "PC.\"}, \"poses\": {\"type\": \"array\", \"items\": {\"type\": \"object\"}, "
                + "\"description\": \"Optional: up to 4 poses, each {\\\"Axis name\\\": value}.\"}, "
                + ContoursProperty + "}}",
                true),
            new PushTool(PushRig, "Set the model's rig",
                "Puts a rig.json into the open model's rig, after " + CheckRig + "'s check, making any axes "
                + "it asks for. It is one step the user can undo in Contours' Model window. Refused while the check finds problems, with them listed: fix them, or, only when the user wants a "
                + "problem kept (a drive the mates hold, say), set accept_problems. A rig.json lists what it "
                + "changes: its bodies and joints replace the rig's, and what it leaves out (bodies and "
                + "joints, models, cables, mate drives) stays as it is, so moving a model needs only its "
                + "models list.",
                "{\"type\": \"object\", \"properties\": {\"rig\": {\"type\": \"object\", "
                + "\"description\": \"The rig.json, as " + GetRigFormat + " describes it.\"}, "
                + "\"path\": {\"type\": \"string\", \"description\": \"Instead of rig: a .json file on "
                + "this PC.\"}, \"accept_problems\": {\"type\": \"boolean\", \"description\": "
                + "\"Put it in even with problems the check finds (default false).\"}, "
                + ContoursProperty + "}}",
                false),
            new PushTool(PushModel, "Add or replace a model",
                "Brings a model file on this PC into the open project, copied into the project's models "
                + "folder (the file itself is never used in place or changed), so the project must have "
                + "been saved. mode replace: a GLB becomes the rig's first model, either a new version of it "
                + "that keeps every part it has (parts are known by their node names), or a new model when "
                + "it shares none of its parts, whose rig then starts empty; a rig.json given with it is "
                + "checked against it. mode add: a GLB or STEP becomes another model of the rig, placed "
                + "beside it; the answer gives its number, and " + PushRig + "'s models place it. The user "
                + "can undo it in the Model window.",
                "{\"type\": \"object\", \"properties\": {\"path\": {\"type\": \"string\", "
                + "\"description\": \"The full path of the .glb (or, to add, .step) file.\"}, "
                + "\"mode\": {\"type\": \"string\", \"enum\": [\"replace\", \"add\"], \"description\": "
                + "\"replace the first model, or add another (default replace).\"}, "
                + "\"rig\": {\"type\": \"object\", \"description\": \"Optional, with replace: the rig.json "
                + "for the model.\"}, \"units\": {\"type\": \"string\", \"enum\": [\"mm\", \"m\", \"in\", "
                + "\"ft\"], \"description\": \"Optional: a new model's file units (a GLB's are guessed "
                + "from its size).\"}, \"up\": {\"type\": \"string\", \"enum\": [\"y\", \"z\"], "
                + "\"description\": \"Optional: a new model's up axis (default y, glTF's).\"}, "
                + "\"accept_problems\": {\"type\": \"boolean\", \"description\": "
                + "\"With a rig: put it in even with problems the check finds.\"}, "
                + ContoursProperty + "}, \"required\": [\"path\"]}",
                false)
        };
    }

    /// <summary>A picture in a tool's answer.</summary>
    public sealed class PushImage {
        /// <summary>
        /// A null data array becomes a new empty array, so Data is never null and an empty Data
        /// means no picture. The array passed in is stored as it is, not copied, so later changes
        /// the caller makes to it show through Data. mimeType is stored without any check and may
        /// be null.
        /// </summary>
        public PushImage(string mimeType, byte[] data) {
            // The MIME type is stored exactly as given, with no check of its format.
            MimeType = mimeType;
            // Replacing null here lets readers use Data.Length without a null test. A length of
            // zero marks that no picture is present.
            Data = data ?? new byte[0];
        }

        /// <summary>The picture's kind, as its MIME type.</summary>
        public string MimeType { get; private set; }

        /// <summary>The picture's bytes; empty is none.</summary>
        public byte[] Data { get; private set; }
    }

    /// <summary>One tool's answer: its text, whether it says the tool failed, and optional pictures.</summary>
    public sealed class PushReply {
        /// <summary>
        /// Text is never null, because null becomes an empty string. Images is never null, because
        /// a null list becomes the shared NoImages array. A non-null list is kept by reference, so
        /// items the caller adds to it later are part of this reply.
        /// </summary>
        public PushReply(string text, bool isError, IList<PushImage> images = null) {
            // Replacing null with an empty string means code that sends the reply can write Text
            // out without a null test.
            Text = text ?? "";
            // IsError only marks the reply as a failure: the text is stored the same way either
            // way.
            IsError = isError;
            // Every reply built without pictures shares the one NoImages instance instead of
            // allocating a new empty list.
            Images = images ?? NoImages;
        }

        /// <summary>
        /// Private setters limit all assignment to the constructor, so a reply's text, error flag
        /// and picture list stay as built.
        /// </summary>
        public string Text { get; private set; }
        /// <summary>
        /// True means the text describes a failure. Error sets it, and Ok leaves it false.
        /// </summary>
        public bool IsError { get; private set; }
        /// <summary>
        /// When a reply has no pictures, this is the shared empty NoImages array. Because that is
        /// an array, calling Add or Remove through IList throws NotSupportedException instead of
        /// changing it.
        /// </summary>
        public IList<PushImage> Images { get; private set; }

        /// <summary>
        /// A success reply with text only. It leaves images null, so the constructor puts in
        /// NoImages.
        /// </summary>
        public static PushReply Ok(string text) { return new PushReply(text, false); }
        /// <summary>
        /// The same as Ok, except IsError is true. Use the constructor directly when a reply needs
        /// pictures.
        /// </summary>
        public static PushReply Error(string text) { return new PushReply(text, true); }

        /// <summary>
        /// One zero-length array serves every reply that has no pictures. A static field
        /// initializer runs before the field is first read, so this is ready before Ok or Error
        /// hand it out, even though it is declared below them.
        /// </summary>
        private static readonly IList<PushImage> NoImages = new PushImage[0];
    }

    /// <summary>One of the tools Contours offers, as MCP's tools/list describes it.</summary>
    public sealed class PushTool {
        /// <summary>
        /// Builds one tools/list entry. In Tools, readOnly is true for the eight tools that only
        /// read or check (contours_status, get_project, get_show, check_show, get_model,
        /// get_model_picture, get_rig_format, check_rig) and false for the rest. destructive
        /// defaults to false and only run_show passes true.
        /// </summary>
        public PushTool(string name, string title, string description, string inputSchema,
                        bool readOnly, bool destructive = false) {
            // Name should be one of PushProtocol's name constants. The constructor stores every
            // argument without checking, so null or duplicate names are accepted as they are.
            Name = name;
            Title = title;
            Description = description;
            // The schema is kept as one prebuilt JSON string and is not parsed or checked here. A
            // missing comma or brace in the text joined in Tools is only found by whatever reads
            // this string.
            InputSchema = inputSchema;
            // ReadOnly and Destructive are two separate flags. Tools never sets both to true for
            // one tool: run_show, the destructive one, passes false for readOnly.
            ReadOnly = readOnly;
            Destructive = destructive;
        }

        /// <summary>
        /// The call name a client matches against when it invokes the tool, as distinct from Title,
        /// the short label for people.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// A short label for people, such as "Run a show on the motors"; it is not used to match
        /// calls.
        /// </summary>
        public string Title { get; private set; }
        /// <summary>
        /// The text given to the client, which often names other tools by their constants so the
        /// client knows the order to call them in.
        /// </summary>
        public string Description { get; private set; }
        /// <summary>The tool's arguments, as a JSON Schema object.</summary>
        public string InputSchema { get; private set; }
        /// <summary>
        /// True for tools that only report or check: they change nothing in the project, the model
        /// or the motors.
        /// </summary>
        public bool ReadOnly { get; private set; }
        /// <summary>
        /// Set only for run_show, the one tool that can move the motors.
        /// </summary>
        public bool Destructive { get; private set; }
    }
}

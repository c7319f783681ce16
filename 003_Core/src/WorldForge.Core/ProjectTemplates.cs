/*
 * Builds new projects and worlds from named templates. Create handles each template not ending in
 * " acceptance": it sets controller and rendering settings, then adds prefabs, one or two worlds
 * from CreateWorld, an optional quest graph, a publishing profile and UI documents chosen by tests
 * on the template name. CreateWorld always lays down a spawn, ground, sun, sign and information
 * kiosk. It then adds feature entities for every keyword the template name contains, so one name
 * can trigger several blocks. The small Entity, Component, Behavior and Action helpers turn tuples
 * into JSON-backed scene documents, and AddPortal links worlds through the destination's spawn
 * entity.
 */
using System.Text.Json.Nodes;

namespace WorldForge.Core;

public static partial class ProjectTemplates
{
    /// <summary>
    /// These are the template names offered to callers. Create and CreateWorld test them by exact
    /// string or by substring, so renaming an entry changes which blocks run. The three names
    /// ending in " acceptance" are built by CreateAcceptanceProject instead.
    /// </summary>
    public static readonly string[] Names =
    [
        "Business landing world", "Clothing store", "Product showroom", "Portfolio",
        "Job-search world", "Connected multi-world site", "Space world", "Simple game area",
        "Contact and information world", "Interactive login experience", "Ocean and island showcase",
        "Underwater reef expedition", "Data globe command center", "Third-person adventure", "Physics playground", "Navigation obstacle course", "Animation timeline showcase", "Quest and inventory adventure", "Branching quest adventure", "Post-processing showcase", "Advanced water coast", "VALDETIX Jobs parity acceptance", "Connected business demo acceptance", "ACME conventional business acceptance"
        , "Windows 95 desktop experience", "Animation state machine laboratory"
        , "Navmesh baking laboratory"
    ];

    /// <summary>
    /// The template string becomes the project description. It is also passed to CreateWorld, which
    /// reads it again to choose keyword features.
    /// </summary>
    public static WorldForgeProject Create(string name, string template)
    {
        // This is a case-insensitive suffix test. Anything it accepts goes to the acceptance
        // builders, and nothing below runs for it.
        if (template.EndsWith(" acceptance", StringComparison.OrdinalIgnoreCase))
        {
            return CreateAcceptanceProject(name, template);
        }
        // Settings are not set here, so every template starts from ProjectSettings defaults before
        // the overrides below.
        var project = new WorldForgeProject
        {
            Name = name,
            Description = template,
            Seo = new SeoSettings { Title = name, Description = name + " — interactive 3D experience" }
        };
        // Exact-name tests pick the controller. Templates not listed keep the default controller.
        if (template is "Third-person adventure" or "Quest and inventory adventure" or "Branching quest adventure") project.Settings.Controller = PlayerControllerType.ThirdPerson;
        if (template is "Ocean and island showcase" or "Underwater reef expedition" or "Data globe command center") project.Settings.Controller = PlayerControllerType.Orbit;
        // The desktop template switches to orbit, turns reduced motion on and post-processing off,
        // and sets a navy theme accent.
        if (template == "Windows 95 desktop experience")
        {
            project.Settings.Controller = PlayerControllerType.Orbit;
            project.Settings.ReducedMotionDefault = true;
            project.Settings.PostProcessingEnabled = false;
            project.Settings.ThemeAccent = "#000080";
        }

        // Only this template turns post-processing on here, with ACES tone mapping and bloom
        // values. The matching block in CreateWorld adds the portal and guide that display them.
        if (template == "Post-processing showcase")
        {
            project.Settings.PostProcessingEnabled = true;
            project.Settings.ToneMapping = "aces";
            project.Settings.Exposure = 1.1;
            project.Settings.BloomStrength = 0.9;
            project.Settings.BloomRadius = 0.32;
            project.Settings.BloomThreshold = 0.7;
        }

        // Every non-acceptance project gets the full prefab library, whatever its template.
        project.Prefabs.AddRange(PrefabLibrary.CreateAll());

        // Only the space template names its first world differently; every other template opens in
        // a world called Welcome World.
        var world = CreateWorld(template == "Space world" ? "Orbital Station" : "Welcome World", template);
        project.Worlds.Add(world);
        project.InitialWorldId = world.Id;
        // The first world is passed in so every quest node records its id. The graph's id,
        // recover-core, matches the questId of the guide entity CreateWorld adds for names
        // containing "quest".
        if (template == "Branching quest adventure") project.QuestGraphs.Add(CreateBranchingQuestGraph(world));

        // These three templates get a second world built from the same template, so it receives
        // the same keyword features. The two worlds are joined by a portal pair: forward at z = -7
        // in the first world and return at z = 7 in the second.
        if (template == "Connected multi-world site" || template == "Job-search world" || template == "Clothing store")
        {
            var second = CreateWorld(template == "Clothing store" ? "Showroom" : "Opportunity Hub", template);
            project.Worlds.Add(second);
            AddPortal(world, second, "Enter next world", new Vector3Data(0, 1.4, -7));
            AddPortal(second, world, "Return", new Vector3Data(0, 1.4, 7));
        }

        // This export profile is added for every template handled here.
        project.PublishingProfiles.Add(new PublishingProfile { Name = "Local production export", Kind = PublishKind.LocalFolder, Destination = "exports/production" });
        project.UiDocuments.Add(new UiDocument { Name = "Responsive HUD", Kind = "Hud", Properties = new JsonObject { ["showWorldName"] = true, ["showPrompt"] = true, ["mobileJoystick"] = true } });
        // These substring tests mirror those in CreateWorld, so that UI documents world entities
        // open by name exist. For example, the contact booth's OpenUi targets "Contact form" and
        // the login portal's targets "Secure sign in".
        if (template.Contains("store", StringComparison.OrdinalIgnoreCase) || template.Contains("showroom", StringComparison.OrdinalIgnoreCase))
        {
            project.UiDocuments.Add(new UiDocument { Name = "Product details", Kind = "ProductPanel", Properties = new JsonObject { ["title"] = "Featured product", ["body"] = "Select a product pedestal in the world to inspect it.", ["buttonText"] = "Continue exploring" } });
        }
        // Among the names in Names that reach this point, only "Job-search world" contains "job".
        if (template.Contains("job", StringComparison.OrdinalIgnoreCase))
        {
            project.UiDocuments.Add(new UiDocument { Name = "Opportunity panel", Kind = "JobPanel", Properties = new JsonObject { ["title"] = "Opportunity Hub", ["body"] = "Browse current opportunities and use each kiosk to inspect details.", ["buttonText"] = "Browse jobs" } });
        }
        if (template.Contains("contact", StringComparison.OrdinalIgnoreCase))
        {
            project.UiDocuments.Add(new UiDocument { Name = "Contact form", Kind = "ContactForm", Properties = new JsonObject { ["title"] = "Contact us", ["body"] = "Enter your details. The form only transmits when an HTTPS endpoint is configured.", ["endpoint"] = "", ["submitText"] = "Send message" } });
        }
        if (template.Contains("login", StringComparison.OrdinalIgnoreCase))
        {
            project.UiDocuments.Add(new UiDocument { Name = "Secure sign in", Kind = "LoginPanel", Properties = new JsonObject { ["title"] = "Welcome back", ["body"] = "Connect this form to your HTTPS authentication endpoint before publishing.", ["endpoint"] = "", ["submitText"] = "Sign in" } });
        }
        // Panel names here must equal the uiName values of the start button, desktop icons and
        // welcome window that CreateWorld adds, since those actions refer to the panels by name.
        if (template.Contains("Windows 95", StringComparison.OrdinalIgnoreCase))
        {
            project.UiDocuments.Add(new UiDocument { Name = "Start", Kind = "Panel", Properties = new JsonObject { ["title"] = "Windows 95", ["body"] = "Programs · Documents · Settings · Find · Help · Run · Shut Down" } });
            project.UiDocuments.Add(new UiDocument { Name = "My Computer", Kind = "Panel", Properties = new JsonObject { ["title"] = "My Computer", ["body"] = "3½ Floppy (A:) · Local Disk (C:) · Control Panel · Printers" } });
            project.UiDocuments.Add(new UiDocument { Name = "Notepad", Kind = "Panel", Properties = new JsonObject { ["title"] = "Untitled - Notepad", ["body"] = "Welcome to the editable WorldForge Windows 95 desktop template. Every icon, panel and interaction can be changed." } });
            project.UiDocuments.Add(new UiDocument { Name = "Recycle Bin", Kind = "Panel", Properties = new JsonObject { ["title"] = "Recycle Bin", ["body"] = "The Recycle Bin is empty." } });
        }
        return project;
    }

    /// <summary>
    /// Builds one world: five base entities always, then one block per keyword found in the
    /// template name, compared ignoring case. Blocks are independent, so a name containing several
    /// keywords gets all of them. "Navmesh baking laboratory", for example, gets both the
    /// navigation block and its baking sub-block. Later blocks may overwrite environment colours
    /// set by earlier ones.
    /// </summary>
    public static WorldDocument CreateWorld(string name, string template = "")
    {
        var world = new WorldDocument { Name = name, Description = template, Seo = new SeoSettings { Title = name, Description = "Explore " + name } };
        // Every world gets this spawn, and AddPortal relies on it to find a destination spawn.
        world.Entities.Add(Entity("Player Spawn", new Vector3Data(0, 1, 6), Component("PlayerSpawn", ("isDefault", true))));
        // The desktop block below finds this entity by the name Ground and recolours its Mesh, so
        // renaming it breaks that lookup.
        world.Entities.Add(Entity("Ground", new Vector3Data(0, -0.25, 0), Component("Mesh", ("geometry", "box"), ("size", new JsonArray(30, 0.5, 30)), ("color", "#13243A")), Component("Collider", ("shape", "box"))));
        world.Entities.Add(Entity("Sun", new Vector3Data(5, 10, 5), Component("Light", ("kind", "directional"), ("color", "#EAF6FF"), ("intensity", 2.2), ("castShadow", true))));
        world.Entities.Add(Entity("Welcome Sign", new Vector3Data(0, 2, -3), Component("Text3D", ("text", name), ("color", "#31D7E5"), ("size", 0.8)), Component("UiPrompt", ("text", "Click objects or walk through portals"))));
        // Unlike the keyword blocks, which use interact, this behaviour uses the click event. Its
        // panel text ends with the template name.
        world.Entities.Add(Entity("Information Kiosk", new Vector3Data(-3, 1, -2), Component("Mesh", ("geometry", "box"), ("size", new JsonArray(1.5, 2, 1)), ("color", "#6B5CFF")), Component("Interaction", ("prompt", "Open information"))) with
        {
            Behaviors = [new BehaviorDocument { Name = "Show information", Event = "click", Actions = [new ActionDocument { Type = "ShowPanel", Parameters = new JsonObject { ["title"] = name, ["content"] = "Built with WorldForge — " + template } }] }]
        });

        // Matches "Clothing store" and "Product showroom", and the Showroom second world, which is
        // built with the same template.
        if (template.Contains("store", StringComparison.OrdinalIgnoreCase) || template.Contains("showroom", StringComparison.OrdinalIgnoreCase))
        {
            world.Entities.Add(Entity("Product Pedestal", new Vector3Data(3, .75, -2), Component("Mesh", ("geometry", "cylinder"), ("color", "#FFB547")), Component("Interaction", ("prompt", "Inspect product"))) with { Behaviors = [Behavior("Inspect product", "interact", Action("ShowPanel", ("title", "Featured product"), ("content", "A working product inspection point. Replace this text and attach your model in the inspector.")))] });
        }

        // The jobs acceptance builder looks up the name Job Kiosk, and its HtmlOverlay is a
        // data-binding target there.
        if (template.Contains("job", StringComparison.OrdinalIgnoreCase))
        {
            world.Entities.Add(Entity("Job Kiosk", new Vector3Data(3, 1, 0), Component("Mesh", ("geometry", "box"), ("color", "#28D7A1")), Component("Interaction", ("prompt", "Browse opportunities")), Component("HtmlOverlay", ("text", "Browse opportunities"))) with { Behaviors = [Behavior("Browse jobs", "interact", Action("ShowPanel", ("title", "Opportunity Hub"), ("content", "Job listings can be connected to a configured HTTPS API or authored as responsive panels.")))] });
        }

        // Only the "Portfolio" template contains this keyword.
        if (template.Contains("portfolio", StringComparison.OrdinalIgnoreCase))
        {
            world.Entities.Add(Entity("Portfolio Gallery", new Vector3Data(3, 1, -1), Component("Mesh", ("geometry", "box"), ("size", new JsonArray(2.4, 1.5, .3)), ("color", "#FF5E8A")), Component("Interaction", ("prompt", "View portfolio"))) with { Behaviors = [Behavior("Open portfolio", "interact", Action("ShowPanel", ("title", "Selected work"), ("content", "This gallery is interactive. Import images or models and edit this action to present your work.")))] });
        }
        // Matches "Simple game area". The Pickup component and the Pickup action each carry their
        // own message text.
        if (template.Contains("game", StringComparison.OrdinalIgnoreCase))
        {
            world.Entities.Add(Entity("Collectible", new Vector3Data(2, .8, -2), Component("Mesh", ("geometry", "sphere"), ("radius", 0.55), ("color", "#FFB547")), Component("Pickup", ("itemId","arena-power-cell"), ("itemName","Arena Power Cell"), ("quantity",1), ("message", "Energy collected")), Component("Interaction", ("prompt", "Collect energy")))
                with { Behaviors = [Behavior("Collect", "interact", Action("Pickup", ("title", "Energy collected"), ("message", "You found the arena power cell.")))] });
            // The trigger radius of 1.8 is larger than the visual cylinder's 1.4, so the enter
            // event fires slightly before the player reaches the disc.
            world.Entities.Add(Entity("Activity Zone", new Vector3Data(-2, .2, -3), Component("Mesh", ("geometry", "cylinder"), ("radius", 1.4), ("height", 0.2), ("color", "#6B5CFF")), Component("Trigger", ("radius", 1.8)))
                with { Behaviors = [Behavior("Start arena", "enter", Action("StartActivity", ("title", "Arena challenge"), ("content", "Find and collect the glowing power cell.")))] });
        }
        // Matches both quest templates. The Quest component requires energy-core, the same item id
        // that the Energy Core pickup grants and that the branching graph's HasItem transition
        // checks.
        if (template.Contains("quest", StringComparison.OrdinalIgnoreCase))
        {
            world.Entities.Add(Entity("Adventure Systems", new Vector3Data(0,0,0), Component("Inventory", ("capacity",12), ("showHud",true)), Component("Minimap", ("enabled",true), ("size",180), ("range",30), ("showPortals",true), ("showObjectives",true))));
            // The guide's behaviour runs two actions in order: it starts recover-core by id, then
            // opens the quest journal.
            world.Entities.Add(Entity("Explorer Guide", new Vector3Data(-2,1,-3), Component("Mesh", ("geometry","cylinder"), ("radius",0.5), ("height",1.8), ("color","#7D6BFF")), Component("Quest", ("questId","recover-core"), ("title","Recover the energy core"), ("description","Find the cyan core marked on your minimap."), ("requiredItemId","energy-core"), ("requiredQuantity",1), ("autoStart",false)), Component("Interaction", ("prompt","Accept recovery quest"))) with { Behaviors=[Behavior("Accept quest","interact",Action("StartQuest",("questId","recover-core")),Action("OpenQuestJournal"))]});
            world.Entities.Add(Entity("Energy Core", new Vector3Data(4,.8,-6), Component("Mesh", ("geometry","sphere"), ("radius",0.55), ("color","#25D9E7"), ("emissive","#117A8B")), Component("Pickup", ("itemId","energy-core"), ("itemName","Energy Core"), ("quantity",1), ("message","Energy core recovered")), Component("Interaction", ("prompt","Collect energy core"))));
        }
        // The uiName "Contact form" matches the ContactForm document Create adds for names
        // containing "contact".
        if (template.Contains("contact", StringComparison.OrdinalIgnoreCase))
        {
            world.Entities.Add(Entity("Contact Booth", new Vector3Data(3, 1, -1), Component("Mesh", ("geometry", "box"), ("color", "#31D7E5")), Component("Interaction", ("prompt", "Open contact form"))) with { Behaviors = [Behavior("Contact", "interact", Action("OpenUi", ("uiName", "Contact form")))] });
        }
        // Matches "Space world", including worlds the connected business acceptance builds with
        // that template.
        if (template.Contains("space", StringComparison.OrdinalIgnoreCase))
        {
            world.Environment.BackgroundColor = "#01040D";
            world.Environment.FogDensity = .001;
            world.Entities.Add(Entity("Star Field", new Vector3Data(0,0,0), Component("Particles", ("count",1400), ("color","#A9D6FF"), ("radius",90))));
            world.Entities.Add(Entity("Flight Console", new Vector3Data(2,1,-2), Component("Mesh", ("geometry","box"), ("size",new JsonArray(1.8,1.1,.8)), ("color","#314C8C")), Component("Interaction", ("prompt","Open flight console"))) with { Behaviors=[ Behavior("Flight briefing", "interact", Action("ShowPanel", ("title","Flight controls"), ("content","Use WASD to fly, Space to rise and Ctrl to descend when the Vehicle controller is selected."))) ] });
        }
        // The uiName "Secure sign in" matches the LoginPanel document Create adds for names
        // containing "login".
        if (template.Contains("login", StringComparison.OrdinalIgnoreCase))
        {
            world.Environment.BackgroundColor = "#050816";
            world.Entities.Add(Entity("Login Portal", new Vector3Data(0, 1.3, -1.5), Component("Mesh", ("geometry", "torus"), ("color", "#7D6BFF"), ("emissive", "#25D9E7")), Component("Particles", ("count", 240), ("color", "#25D9E7"), ("radius", 3)), Component("Interaction", ("prompt", "Open secure sign in")))
                with { Behaviors = [Behavior("Open sign in", "interact", Action("OpenUi", ("uiName", "Secure sign in")))] });
        }
        // Matches "Ocean and island showcase", including the acceptance harbour world built with
        // it.
        if (template.Contains("ocean", StringComparison.OrdinalIgnoreCase))
        {
            world.Environment.BackgroundColor = "#79BFE7";
            world.Environment.FogColor = "#A4DAF2";
            world.Environment.FogDensity = .006;
            // The water plane spans 120 × 120 at y = 0, much wider than the 30 × 30 ground, so it
            // surrounds the island.
            world.Entities.Add(Entity("Ocean", new Vector3Data(0,0,0), Component("Water", ("width",120), ("depth",120), ("color","#087FA8"), ("opacity",.82), ("waveHeight",.16), ("waveSpeed",.9))));
            world.Entities.Add(Entity("Island", new Vector3Data(0,.45,-4), Component("Terrain", ("width",16), ("depth",14), ("height",1.4), ("color","#4C8B55")), Component("Collider", ("shape","box"))));
            world.Entities.Add(Entity("Harbour Beacon", new Vector3Data(0,1.7,-4), Component("Mesh", ("geometry","cylinder"), ("color","#FFB547")), Component("Light", ("kind","point"), ("color","#FFCE73"), ("intensity",3)), Component("Interaction", ("prompt","Read harbour guide"))) with { Behaviors=[ Behavior("Harbour guide", "interact", Action("ShowPanel", ("title","Ocean showcase"), ("content","Orbit the island, inspect the animated water surface, then replace the procedural island with your own environment assets.")))]});
        }
        // The layer data comes from CreateGlobeLayers and is nested into the DataGlobe component
        // as a JSON array.
        if (template.Contains("globe", StringComparison.OrdinalIgnoreCase))
        {
            world.Environment.BackgroundColor = "#01050D";
            world.Entities.Add(Entity("Live Data Globe", new Vector3Data(0,2,-3), Component("DataGlobe", ("radius",2.4), ("color","#092C4C"), ("atmosphereColor","#25D9E7"), ("rotationSpeed",0.08), ("layers",CreateGlobeLayers())), Component("Interaction", ("prompt","Inspect data globe")))
                with { Behaviors=[ Behavior("Inspect globe", "interact", Action("ShowPanel", ("title","Data globe"), ("content","A native layered globe with authored locations, routes, rings and labels. Double-click its DataGlobe component to edit every layer and record visually.")))]});
        }
        // The Underwater component repeats the environment's deep colour, fog colour and fog
        // density of 0.035, so the volume and world settings start matched.
        if (template.Contains("underwater", StringComparison.OrdinalIgnoreCase))
        {
            world.Environment.BackgroundColor = "#062D46";
            world.Environment.FogColor = "#0A5571";
            world.Environment.FogDensity = .035;
            world.Environment.AmbientIntensity = .48;
            world.Entities.Add(Entity("Underwater Atmosphere", new Vector3Data(0,0,-5), Component("Underwater", ("width",70), ("depth",70), ("waterLevel",10), ("floorY",.03), ("deepColor","#062D46"), ("fogColor","#0A5571"), ("fogDensity",.035), ("causticsColor","#75E8FF"), ("causticsIntensity",.82), ("causticsScale",4.5), ("causticsSpeed",.6))));
            // The reef floor sits at the same origin as the atmosphere and has the same 70 × 70
            // size.
            world.Entities.Add(Entity("Reef Floor", new Vector3Data(0,0,-5), Component("Terrain", ("width",70), ("depth",70), ("height",.4), ("color","#315C4B")), Component("Collider", ("shape","box"))));
            world.Entities.Add(Entity("Coral Garden", new Vector3Data(-3,1,-7), Component("Vegetation", ("radius",1.2), ("height",3.2), ("color","#FF6F91")), Component("Particles", ("count",180), ("color","#8DEBFF"), ("radius",8), ("size",.035))));
            // Two keyframes ping-pong between (3, 1.4, -8), the entity's own start position, and
            // (-3, 2.1, -12) at time 4, played at a time scale of 0.75.
            world.Entities.Add(Entity("Reef Fish", new Vector3Data(3,1.4,-8), Component("Mesh", ("geometry","sphere"), ("radius",.65), ("color","#FFB547")),
                Component("Animation", ("name","Fish swim"), ("autoplay",true), ("loop","pingPong"), ("timeScale",.75), ("keyframes", new JsonArray(
                    new JsonObject{["time"]=0, ["position"]=System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(3,1.4,-8),ProjectJson.Options)},
                    new JsonObject{["time"]=4, ["position"]=System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(-3,2.1,-12),ProjectJson.Options)})))));
            world.Entities.Add(Entity("Dive Guide", new Vector3Data(0,2.6,-6), Component("Text3D", ("text","Procedural animated caustics + underwater atmosphere"), ("color","#E8FCFF"), ("size",.34)), Component("Interaction", ("prompt","Inspect underwater rendering"))) with { Behaviors=new() { Behavior("Dive briefing","interact",Action("ShowPanel",("title","Underwater expedition"),("content","Caustics are generated locally by a shader and the atmosphere responds to the camera entering the configured underwater volume.")))}});
        }
        // Only "Third-person adventure" contains this keyword.
        if (template.Contains("third-person", StringComparison.OrdinalIgnoreCase))
        {
            world.Entities.Add(Entity("Guide NPC", new Vector3Data(-2, 1, -2), Component("Mesh", ("geometry", "capsule"), ("color", "#7D6BFF")), Component("Npc", ("dialogue", "Reach the beacon and collect the energy core.")), Component("Interaction", ("prompt", "Talk to guide"))) with { Behaviors = [Behavior("Guide dialogue", "interact", Action("ShowPanel", ("title", "Explorer briefing"), ("content", "Use WASD to move, drag to orbit the follow camera, and collect the energy core.")))] });
            world.Entities.Add(Entity("Energy Core", new Vector3Data(3, .8, -5), Component("Mesh", ("geometry", "sphere"), ("radius", 0.55), ("color", "#25D9E7"), ("emissive", "#117A8B")), Component("Pickup", ("itemId","energy-core"), ("itemName","Energy Core"), ("quantity",1), ("message", "Energy core recovered")), Component("Interaction", ("prompt", "Collect energy core")))
                with { Behaviors = [Behavior("Collect core", "interact", Action("Pickup", ("title", "Mission complete"), ("message", "Energy core recovered. This action is editable in the visual behavior editor.")))] });
            // The waypoints are built as locals first so their Id values can go into the drone's
            // waypointIds before the drone is created.
            var patrolA = Entity("Patrol Point A", new Vector3Data(-4, .1, -4), Component("Waypoint", ("route", "guide-patrol")));
            var patrolB = Entity("Patrol Point B", new Vector3Data(4, .1, -4), Component("Waypoint", ("route", "guide-patrol")));
            world.Entities.Add(patrolA);
            world.Entities.Add(patrolB);
            // The drone starts on Patrol Point A's x and z and runs A to B, looping with
            // ping-pong.
            world.Entities.Add(Entity("Patrol Drone", new Vector3Data(-4, .8, -4), Component("Mesh", ("geometry","sphere"), ("radius",.35), ("color","#FF5E8A")), Component("Navigation", ("mode","waypoints"), ("waypointIds",new JsonArray(patrolA.Id, patrolB.Id)), ("speed",1.8), ("arrivalDistance",.2), ("loop",true), ("pingPong",true))));
        }
        if (template.Contains("physics", StringComparison.OrdinalIgnoreCase))
        {
            // Crate A sets only friction, restitution, mass and gravity scale. Crate B also sets
            // collision layer, mask and damping, so the two show both sparse and fuller physics
            // settings.
            world.Entities.Add(Entity("Falling Crate A", new Vector3Data(-1, 4, -4), Component("Mesh", ("geometry","box"), ("size",new JsonArray(1,1,1)), ("color","#FFB547")), Component("Collider", ("shape","box"),("friction",.7),("restitution",.15)), Component("RigidBody", ("bodyType","dynamic"),("mass",2),("gravityScale",1))));
            world.Entities.Add(Entity("Falling Crate B", new Vector3Data(0, 6, -4), Component("Mesh", ("geometry","box"), ("size",new JsonArray(1,1,1)), ("color","#7D6BFF")), Component("Collider", ("shape","box"),("friction",.5),("restitution",.35),("collisionLayer",0),("collisionMask",65535)), Component("RigidBody", ("bodyType","dynamic"),("mass",1.5),("linearDamping",.05),("angularDamping",.08))));
            world.Entities.Add(Entity("Projectile Launcher", new Vector3Data(3, 1, -2), Component("Mesh", ("geometry","cylinder"), ("radius",.55), ("height",1.5), ("color","#25D9E7")), Component("Projectile", ("speed",20), ("radius",.14), ("mass",.2), ("lifetimeSeconds",5), ("color","#FF5E8A")), Component("Interaction", ("prompt","Fire physics projectile"))));
        }
        // The obstacle-course and navmesh-baking templates share the drone, destination and wall.
        // The straight line from the drone at x = -5 to the finish at x = 5, both at z = -5,
        // passes through the wall at (0, 1, -5).
        if (template.Contains("navigation obstacle", StringComparison.OrdinalIgnoreCase) || template.Contains("navmesh baking", StringComparison.OrdinalIgnoreCase))
        {
            var destination = Entity("Route Finish", new Vector3Data(5,.2,-5), Component("Waypoint", ("route","obstacle-course")));
            world.Entities.Add(destination);
            world.Entities.Add(Entity("Pathfinder Drone", new Vector3Data(-5,.6,-5), Component("Mesh", ("geometry","sphere"),("radius",.4),("color","#FF5E8A")), Component("Navigation", ("waypointIds",new JsonArray(destination.Id)), ("speed",2.2), ("arrivalDistance",.2), ("loop",false), ("avoidObstacles",true), ("agentRadius",.4), ("gridCellSize",.4), ("maxSearchNodes",8000))));
            world.Entities.Add(Entity("Navigation Wall", new Vector3Data(0,1,-5), Component("Mesh", ("geometry","box"),("size",new JsonArray(1.4,2,7)),("color","#314C8C")), Component("NavigationObstacle", ("padding",.15)), Component("Collider", ("shape","box"))));
            world.Entities.Add(Entity("Route Guide", new Vector3Data(0,2.4,-5), Component("Text3D", ("text","Obstacle-aware route"),("color","#25D9E7"),("size",.45))));
            if (template.Contains("navmesh baking", StringComparison.OrdinalIgnoreCase))
            {
                // ComponentTypes.Create supplies the NavMeshSurface component. Its Properties,
                // reached as Components[0], are then set to a 16 × 12 area with 0.5 cell size, 0.4
                // agent radius and a 5000-cell cap.
                var surface = Entity("Baked Navigation Surface", new Vector3Data(0,0,-5), ComponentTypes.Create("NavMeshSurface"));
                var port = surface.Components[0].Properties;
                port["width"] = 16; port["depth"] = 12; port["cellSize"] = .5; port["agentRadius"] = .4; port["maxCells"] = 5000;
                // Bake runs after the wall is in world.Entities and before the surface entity
                // itself is added.
                NavMeshBaker.Bake(world, surface, port);
                world.Entities.Add(surface);
                world.Entities.Add(Entity("Navmesh Guide", new Vector3Data(0,3.3,-5), Component("Text3D", ("text","Baked polygon route around obstacle"),("color","#FFFFFF"),("size",.35))));
            }
        }
        // Three keyframes at 0, 1.5 and 3 seconds move the orb from x = -4 to x = 4 through a peak
        // at y = 3. They also rotate it 0, 180 then 360 degrees about y and scale it 1, 1.4 then
        // 1. Ping-pong looping then plays the sequence back in reverse.
        if (template.Contains("animation timeline", StringComparison.OrdinalIgnoreCase))
        {
            var keyframes = new JsonArray(
                new JsonObject { ["time"] = 0, ["position"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(-4, 1, -4), ProjectJson.Options), ["rotation"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(0,0,0), ProjectJson.Options), ["scale"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(1,1,1), ProjectJson.Options) },
                new JsonObject { ["time"] = 1.5, ["position"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(0, 3, -4), ProjectJson.Options), ["rotation"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(0,180,0), ProjectJson.Options), ["scale"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(1.4,1.4,1.4), ProjectJson.Options) },
                new JsonObject { ["time"] = 3, ["position"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(4, 1, -4), ProjectJson.Options), ["rotation"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(0,360,0), ProjectJson.Options), ["scale"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(1,1,1), ProjectJson.Options) });
            world.Entities.Add(Entity("Timeline Orb", new Vector3Data(-4,1,-4), Component("Mesh", ("geometry","sphere"), ("radius",.6), ("color","#FF5E8A"), ("emissive","#55142A")),
                Component("Animation", ("name","Orb flight"), ("autoplay",true), ("loop","pingPong"), ("timeScale",1), ("keyframes",keyframes))));
            world.Entities.Add(Entity("Timeline Guide", new Vector3Data(0,3.8,-4), Component("Text3D", ("text","Position + rotation + scale timeline"),("color","#25D9E7"),("size",.4))));
        }
        if (template.Contains("animation state machine", StringComparison.OrdinalIgnoreCase))
        {
            var idleKeyframes = new JsonArray(
                new JsonObject { ["time"] = 0, ["position"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(0,1,-4), ProjectJson.Options), ["scale"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(1,1,1), ProjectJson.Options) },
                new JsonObject { ["time"] = 1, ["position"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(0,1.25,-4), ProjectJson.Options), ["scale"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(1,1,1), ProjectJson.Options) });
            var moveKeyframes = new JsonArray(
                new JsonObject { ["time"] = 0, ["position"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(-3,1,-4), ProjectJson.Options), ["rotation"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(0,0,0), ProjectJson.Options) },
                new JsonObject { ["time"] = 2, ["position"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(3,1,-4), ProjectJson.Options), ["rotation"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(0,360,0), ProjectJson.Options) });
            var alertKeyframes = new JsonArray(
                new JsonObject { ["time"] = 0, ["scale"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(1,1,1), ProjectJson.Options) },
                new JsonObject { ["time"] = .35, ["scale"] = System.Text.Json.JsonSerializer.SerializeToNode(new Vector3Data(1.65,1.65,1.65), ProjectJson.Options) });
            // Both parameters, moving and alert, begin false.
            var machine = ComponentTypes.Create("AnimationStateMachine");
            machine.Properties["parameters"] = new JsonObject { ["moving"] = false, ["alert"] = false };
            // The state names double as clip names, and each must equal the name of one of the
            // actor's three Animation components.
            machine.Properties["states"] = new JsonArray(
                new JsonObject { ["id"] = Ids.New("anim-state"), ["name"] = "Idle", ["clip"] = "Idle", ["speed"] = 1, ["loop"] = true, ["blendSeconds"] = .2d },
                new JsonObject { ["id"] = Ids.New("anim-state"), ["name"] = "Move", ["clip"] = "Move", ["speed"] = 1, ["loop"] = true, ["blendSeconds"] = .25d },
                new JsonObject { ["id"] = Ids.New("anim-state"), ["name"] = "Alert", ["clip"] = "Alert", ["speed"] = 1, ["loop"] = true, ["blendSeconds"] = .12d });
            // A from value of "*" lets Alert be entered from any state when alert is true. Idle
            // and Move switch on the moving flag, and Alert returns to Idle only when alert
            // becomes false.
            machine.Properties["transitions"] = new JsonArray(
                new JsonObject { ["id"] = Ids.New("anim-transition"), ["from"] = "Idle", ["to"] = "Move", ["parameter"] = "moving", ["operator"] = "equals", ["value"] = true, ["exitTime"] = 0 },
                new JsonObject { ["id"] = Ids.New("anim-transition"), ["from"] = "Move", ["to"] = "Idle", ["parameter"] = "moving", ["operator"] = "equals", ["value"] = false, ["exitTime"] = 0 },
                new JsonObject { ["id"] = Ids.New("anim-transition"), ["from"] = "*", ["to"] = "Alert", ["parameter"] = "alert", ["operator"] = "equals", ["value"] = true, ["exitTime"] = 0 },
                new JsonObject { ["id"] = Ids.New("anim-transition"), ["from"] = "Alert", ["to"] = "Idle", ["parameter"] = "alert", ["operator"] = "equals", ["value"] = false, ["exitTime"] = 0 });
            // All three clips have autoplay off. Alert runs at time scale 2, so its 0.35-second
            // pulse from scale 1 to 1.65 plays in about 0.175 seconds.
            var target = Entity("State Machine Actor", new Vector3Data(0,1,-4), Component("Mesh", ("geometry","sphere"), ("radius",.7), ("color","#25D9E7"), ("emissive","#083F55")),
                Component("Animation", ("name","Idle"), ("autoplay",false), ("loop","repeat"), ("keyframes",idleKeyframes)),
                Component("Animation", ("name","Move"), ("autoplay",false), ("loop","pingPong"), ("keyframes",moveKeyframes)),
                Component("Animation", ("name","Alert"), ("autoplay",false), ("loop","pingPong"), ("timeScale",2), ("keyframes",alertKeyframes)),
                machine);
            world.Entities.Add(target);
            // Each toggle targets the actor by id, which is why the actor is built and added
            // before the toggles.
            world.Entities.Add(Entity("Move Toggle", new Vector3Data(-3,.7,-1), Component("Mesh", ("geometry","box"), ("color","#28D7A1")), Component("Interaction", ("prompt","Set moving true")))
                with { Behaviors=[Behavior("Move", "interact", Action("SetAnimationParameter", ("entityId",target.Id), ("parameter","moving"), ("value",true)))] });
            world.Entities.Add(Entity("Stop Toggle", new Vector3Data(0,.7,-1), Component("Mesh", ("geometry","box"), ("color","#FFB547")), Component("Interaction", ("prompt","Set moving false")))
                with { Behaviors=[Behavior("Stop", "interact", Action("SetAnimationParameter", ("entityId",target.Id), ("parameter","moving"), ("value",false)))] });
            world.Entities.Add(Entity("Alert Toggle", new Vector3Data(3,.7,-1), Component("Mesh", ("geometry","box"), ("color","#FF5E8A")), Component("Interaction", ("prompt","Enter Alert state")))
                with { Behaviors=[Behavior("Alert", "interact", Action("SetAnimationParameter", ("entityId",target.Id), ("parameter","alert"), ("value",true)))] });
            world.Entities.Add(Entity("State Machine Guide", new Vector3Data(0,4,-4), Component("Text3D", ("text","Idle ↔ Move · Any → Alert"),("color","#FFFFFF"),("size",.4))));
        }
        // Pairs with the post-processing settings Create applies for this template: a dark
        // backdrop, an emissive torus and particles.
        if (template.Contains("post-processing", StringComparison.OrdinalIgnoreCase))
        {
            world.Environment.BackgroundColor = "#02050D";
            world.Environment.FogDensity = .002;
            world.Entities.Add(Entity("Bloom Portal", new Vector3Data(0,2,-5), Component("Mesh", ("geometry","torus"),("radius",1.6),("tube",.22),("color","#25D9E7"),("emissive","#25D9E7")), Component("Particles", ("count",500),("color","#7D6BFF"),("radius",4)), Component("Interaction", ("prompt","Inspect cinematic rendering"))));
            world.Entities.Add(Entity("Exposure Guide", new Vector3Data(0,4.5,-5), Component("Text3D", ("text","ACES + quality-aware bloom"),("color","#FFFFFF"),("size",.45))));
        }
        // The advanced-mode water adds flow direction, flow speed, reflectivity, scale and texture
        // size, none of which the ocean block sets.
        if (template.Contains("advanced water", StringComparison.OrdinalIgnoreCase))
        {
            world.Environment.BackgroundColor = "#72B7DE";
            world.Environment.FogColor = "#A9D9EE";
            world.Environment.FogDensity = .004;
            world.Entities.Add(Entity("Flowing Coast Water", new Vector3Data(0,0,-6), Component("Water", ("mode","advanced"), ("width",80), ("depth",80), ("color","#087FA8"), ("flowX",1), ("flowY",.25), ("flowSpeed",.035), ("reflectivity",.22), ("scale",2.4), ("textureSize",512))));
            world.Entities.Add(Entity("Coast Island", new Vector3Data(0,.6,-8), Component("Terrain", ("width",18), ("depth",16), ("height",1.4), ("color","#4C8B55")), Component("Collider", ("shape","box"))));
            world.Entities.Add(Entity("Water Guide", new Vector3Data(0,3,-6), Component("Text3D", ("text","Reflection + refraction + procedural flow normals"),("color","#FFFFFF"),("size",.38))));
        }
        // Background, fog and ground are all set to the same teal, and fog density is 0.
        if (template.Contains("Windows 95", StringComparison.OrdinalIgnoreCase))
        {
            world.Environment.BackgroundColor = "#008080"; world.Environment.FogColor = "#008080"; world.Environment.FogDensity = 0;
            // Finds the base Ground entity and its Mesh by name and type. First throws if either
            // is no longer there.
            world.Entities.First(x => x.Name == "Ground").Components.First(x => x.Type == "Mesh").Properties["color"] = "#008080";
            world.Entities.Add(Entity("Desktop Taskbar", new Vector3Data(0,.12,6.2), Component("Mesh", ("geometry","box"), ("size",new JsonArray(22,.35,1.2)), ("color","#C0C0C0"))));
            world.Entities.Add(Entity("Start Button", new Vector3Data(-8.5,.45,5.9), Component("Mesh", ("geometry","box"), ("size",new JsonArray(2.8,.7,.7)), ("color","#C0C0C0")), Component("Text3D", ("text","Start"),("color","#000000"),("size",.28)), Component("Interaction", ("prompt","Open Start menu"))) with { Behaviors=[Behavior("Start menu", "interact", Action("OpenUi", ("uiName","Start")))] });
            // Each tuple is icon name, x, z and colour. The icons stack at x = -7 with z = -4, -1
            // and 2, and each icon's OpenUi target is its own name.
            var icons = new[] { ("My Computer",-7.0,-4.0,"#C0C0C0"),("Notepad",-7.0,-1.0,"#FFFFFF"),("Recycle Bin",-7.0,2.0,"#C0C0C0") };
            foreach (var (icon,x,z,color) in icons) world.Entities.Add(Entity(icon, new Vector3Data(x,.8,z), Component("Mesh", ("geometry","box"), ("size",new JsonArray(1.2,1.2,.35)), ("color",color)), Component("Text3D", ("text",icon),("color","#FFFFFF"),("size",.22)), Component("Interaction", ("prompt","Open " + icon))) with { Behaviors=[Behavior("Open " + icon, "interact", Action("OpenUi", ("uiName",icon)))] });
            // The welcome window opens the Notepad panel rather than a panel of its own.
            world.Entities.Add(Entity("Welcome Window", new Vector3Data(1.5,1.6,-3), Component("Mesh", ("geometry","box"), ("size",new JsonArray(9,5,.35)), ("color","#C0C0C0")), Component("Text3D", ("text","Welcome to Windows 95"),("color","#000080"),("size",.38)), Component("Interaction", ("prompt","Open welcome note"))) with { Behaviors=[Behavior("Welcome","interact",Action("OpenUi",("uiName","Notepad")))] });
        }
        return world;
    }

    /// <summary>
    /// Builds a six-node quest. The start node leads to a choice that branches to the objective or
    /// to a fail node. The objective reaches the reward only through a HasItem condition on one
    /// energy-core, and the reward leads to completion. GraphX and GraphY run left to right, with
    /// the decline branch lower at y = 190.
    /// </summary>
    private static QuestGraph CreateBranchingQuestGraph(WorldDocument world)
    {
        var start = new QuestNode { Name = "Explorer briefing", Kind = QuestNodeKind.Start, Description = "The station core is missing. Will you help recover it?", WorldId = world.Id, GraphX = 30, GraphY = 90 };
        var choice = new QuestNode { Name = "Accept the mission?", Kind = QuestNodeKind.Choice, Description = "Choose whether to enter the recovery mission.", WorldId = world.Id, GraphX = 250, GraphY = 90 };
        var objective = new QuestNode { Name = "Recover the energy core", Kind = QuestNodeKind.Objective, Description = "Find and collect the cyan energy core.", RequiredItemId = "energy-core", RequiredQuantity = 1, WorldId = world.Id, GraphX = 480, GraphY = 35 };
        var decline = new QuestNode { Name = "Mission declined", Kind = QuestNodeKind.Fail, Description = "You declined the recovery mission. Speak to the guide to try again.", WorldId = world.Id, GraphX = 480, GraphY = 190 };
        var reward = new QuestNode { Name = "Explorer badge", Kind = QuestNodeKind.Reward, Description = "The core is safe. Receive the Explorer Badge.", RewardItemId = "explorer-badge", RewardItemName = "Explorer Badge", RewardQuantity = 1, WorldId = world.Id, GraphX = 710, GraphY = 35 };
        var complete = new QuestNode { Name = "Station restored", Kind = QuestNodeKind.Complete, Description = "Mission complete. The station is operational again.", WorldId = world.Id, GraphX = 930, GraphY = 35 };
        // Transitions refer to target nodes by Id, so every node is constructed before any
        // transition is added.
        start.Transitions.Add(new QuestTransition { TargetNodeId = choice.Id, Label = "Continue" });
        choice.Transitions.Add(new QuestTransition { TargetNodeId = objective.Id, Label = "Accept mission" });
        choice.Transitions.Add(new QuestTransition { TargetNodeId = decline.Id, Label = "Decline" });
        // This is the only conditional edge; the others carry just a label.
        objective.Transitions.Add(new QuestTransition { TargetNodeId = reward.Id, Label = "Return the core", Condition = QuestConditionKind.HasItem, ConditionKey = "energy-core", RequiredQuantity = 1 });
        reward.Transitions.Add(new QuestTransition { TargetNodeId = complete.Id, Label = "Complete mission" });
        // The decline node has no outgoing transitions, which makes it the second ending beside
        // the complete node.
        return new QuestGraph { Id = "recover-core", Name = "Recover the station core", Description = "A complete branching quest with a choice, item objective, reward and two endings.", StartNodeId = start.Id, Nodes = [start, choice, objective, decline, reward, complete] };
    }

    /// <summary>
    /// Returns four sample layers — points, arcs, rings and labels — each with an id, colour,
    /// opacity, size, altitude and records keyed by lat and lng. Arc records add endLat and endLng.
    /// The d suffix makes those literals doubles.
    /// </summary>
    private static JsonArray CreateGlobeLayers() => new(
        new JsonObject { ["id"] = "south-africa-points", ["name"] = "South African cities", ["type"] = "points", ["enabled"] = true, ["color"] = "#25D9E7", ["opacity"] = 1d, ["size"] = .075d, ["altitude"] = .025d, ["records"] = new JsonArray(
            new JsonObject { ["lat"] = -26.2041d, ["lng"] = 28.0473d, ["label"] = "Johannesburg", ["value"] = 12 },
            new JsonObject { ["lat"] = -33.9249d, ["lng"] = 18.4241d, ["label"] = "Cape Town", ["value"] = 9 },
            new JsonObject { ["lat"] = -29.8587d, ["lng"] = 31.0218d, ["label"] = "Durban", ["value"] = 7 }) },
        new JsonObject { ["id"] = "network-routes", ["name"] = "Network routes", ["type"] = "arcs", ["enabled"] = true, ["color"] = "#7D6BFF", ["opacity"] = .9d, ["size"] = .025d, ["altitude"] = .45d, ["records"] = new JsonArray(
            new JsonObject { ["lat"] = -26.2041d, ["lng"] = 28.0473d, ["endLat"] = -33.9249d, ["endLng"] = 18.4241d, ["label"] = "JHB to CPT" },
            new JsonObject { ["lat"] = -26.2041d, ["lng"] = 28.0473d, ["endLat"] = -29.8587d, ["endLng"] = 31.0218d, ["label"] = "JHB to DBN" }) },
        new JsonObject { ["id"] = "live-pulse", ["name"] = "Live pulse", ["type"] = "rings", ["enabled"] = true, ["color"] = "#FFB547", ["opacity"] = .8d, ["size"] = .18d, ["altitude"] = .035d, ["records"] = new JsonArray(
            new JsonObject { ["lat"] = -26.2041d, ["lng"] = 28.0473d, ["label"] = "Command centre" }) },
        new JsonObject { ["id"] = "city-labels", ["name"] = "City labels", ["type"] = "labels", ["enabled"] = true, ["color"] = "#FFFFFF", ["opacity"] = 1d, ["size"] = .34d, ["altitude"] = .12d, ["records"] = new JsonArray(
            new JsonObject { ["lat"] = -26.2041d, ["lng"] = 28.0473d, ["label"] = "Johannesburg" },
            new JsonObject { ["lat"] = -33.9249d, ["lng"] = 18.4241d, ["label"] = "Cape Town" }) });

    /// <summary>
    /// Shorthand for entities without behaviours. Callers attach behaviours afterwards with a
    /// with-expression copy.
    /// </summary>
    private static EntityDocument Entity(string name, Vector3Data position, params SceneComponent[] components) => Entity(name, position, components, null);

    /// <summary>
    /// Copies the components into a new list and substitutes an empty list when behaviours are
    /// null. Only the transform's position is set.
    /// </summary>
    private static EntityDocument Entity(string name, Vector3Data position, SceneComponent[] components, List<BehaviorDocument>? behaviors)
        => new() { Name = name, Transform = new Transform3 { Position = position }, Components = [.. components], Behaviors = behaviors ?? [] };

    /// <summary>
    /// Serializes each tuple value with the project JSON options into a node. Assigning through the
    /// indexer means a repeated property name overwrites the earlier value.
    /// </summary>
    private static SceneComponent Component(string type, params (string Name, object Value)[] properties)
    {
        var obj = new JsonObject();
        foreach (var (p, v) in properties) obj[p] = System.Text.Json.JsonSerializer.SerializeToNode(v, ProjectJson.Options);
        return new SceneComponent { Type = type, Properties = obj };
    }

    /// <summary>
    /// Stores the event name as given, such as interact, click or enter, and keeps the actions in
    /// order.
    /// </summary>
    private static BehaviorDocument Behavior(string name, string eventName, params ActionDocument[] actions) => new() { Name = name, Event = eventName, Actions = [.. actions] };

    /// <summary>
    /// Converts parameters the same way Component does. With no tuples, as for OpenQuestJournal,
    /// the action gets an empty parameter object.
    /// </summary>
    private static ActionDocument Action(string type, params (string Name, object Value)[] parameters)
    {
        var obj = new JsonObject();
        foreach (var (name, value) in parameters) obj[name] = System.Text.Json.JsonSerializer.SerializeToNode(value, ProjectJson.Options);
        return new ActionDocument { Type = type, Parameters = obj };
    }

    /// <summary>
    /// Adds a portal entity at the given position in source that sends the player to the first
    /// entity in destination carrying a PlayerSpawn component. First throws
    /// InvalidOperationException when destination has none. Worlds fresh from CreateWorld always
    /// have one.
    /// </summary>
    private static void AddPortal(WorldDocument source, WorldDocument destination, string prompt, Vector3Data position)
    {
        var spawn = destination.Entities.First(x => x.Components.Any(c => c.Type == "PlayerSpawn"));
        source.Entities.Add(Entity("Portal to " + destination.Name, position,
            Component("Mesh", ("geometry", "torus"), ("color", "#31D7E5"), ("emissive", "#117A8B")),
            Component("Particles", ("count", 180), ("color", "#31D7E5"), ("radius", 2.2)),
            Component("Portal", ("kind", "world"), ("destinationWorldId", destination.Id), ("destinationSpawnId", spawn.Id), ("transition", "energy"), ("prompt", prompt))));
    }
}

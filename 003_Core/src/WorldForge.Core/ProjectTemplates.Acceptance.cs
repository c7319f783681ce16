/*
 * Builds the three acceptance-test projects and writes the jobs data file that one of them reads.
 * Create in the other part of this class sends any template ending in " acceptance" to
 * CreateAcceptanceProject, which picks a builder by exact name. Each builder starts from
 * BaseAcceptance and then adds worlds, portals, entities and UI documents through the shared
 * CreateWorld, Entity, Component, Behavior, Action and AddPortal helpers.
 * MaterializeTemplateFilesAsync is a separate call that writes data/jobs-snapshot.json under a
 * project root for the jobs template. That is the path the jobs data source names.
 */
using System.Text.Json.Nodes;

namespace WorldForge.Core;

public static partial class ProjectTemplates
{
    /// <summary>
    /// The name must match exactly and case-sensitively. Any other name throws
    /// ArgumentOutOfRangeException carrying the template value.
    /// </summary>
    private static WorldForgeProject CreateAcceptanceProject(string name, string template) => template switch
    {
        "VALDETIX Jobs parity acceptance" => CreateJobsAcceptance(name),
        "Connected business demo acceptance" => CreateConnectedBusinessAcceptance(name),
        "ACME conventional business acceptance" => CreateAcmeAcceptance(name),
        _ => throw new ArgumentOutOfRangeException(nameof(template), template, "Unknown acceptance template.")
    };

    /// <summary>
    /// Writes the offline snapshot only for the jobs parity template, compared ignoring case. Every
    /// other template returns at once without touching disk. The cancellation token is passed
    /// through to the file write.
    /// </summary>
    public static async Task MaterializeTemplateFilesAsync(string root, string template, CancellationToken cancellationToken = default)
    {
        if (!template.Equals("VALDETIX Jobs parity acceptance", StringComparison.OrdinalIgnoreCase)) return;
        var records = new JsonArray();
        // Each tuple is province, town and featured job title. The province strings must equal
        // those in CreateJobsAcceptance, because each province world's binding keeps only records
        // whose province field equals its own name.
        var locations = new[]
        {
            ("Gauteng","Johannesburg","Senior C# Developer"),("Western Cape","Cape Town","Three.js Experience Designer"),("KwaZulu-Natal","Durban","Digital Marketing Specialist"),
            ("Eastern Cape","Gqeberha","Support Engineer"),("Free State","Bloemfontein","Financial Administrator"),("Limpopo","Polokwane","Field Service Technician"),
            ("Mpumalanga","Mbombela","Solar Installation Lead"),("North West","Rustenburg","Operations Coordinator"),("Northern Cape","Kimberley","Community Project Manager")
        };
        // This is the shared counter for record ids. It advances twice per location, so the nine
        // locations yield job-01 to job-18, zero-padded by the :00 format.
        var n = 1;
        foreach (var (province, town, title) in locations)
        {
            // The first record for each province carries the featured title from the tuple.
            records.Add(new JsonObject { ["id"] = $"job-{n++:00}", ["title"] = title, ["province"] = province, ["town"] = town, ["category"] = "Featured", ["company"] = "VALDETIX Acceptance Employer", ["applyUrl"] = "https://jobs.example/" });
            // The second record for each province uses a generated customer-success title. Every
            // province therefore has exactly two records, well under the binding's MaxItems of 8.
            records.Add(new JsonObject { ["id"] = $"job-{n++:00}", ["title"] = province + " Customer Success Consultant", ["province"] = province, ["town"] = town, ["category"] = "Customer Service", ["company"] = "South Africa Demo Company", ["applyUrl"] = "https://jobs.example/" });
        }
        // The records sit under the key "records", which matches the RecordsJsonPath of the jobs
        // data source.
        var document = new JsonObject { ["schema"] = "worldforge-jobs-snapshot/1", ["capturedFor"] = "isolated acceptance testing", ["records"] = records };
        // The JSON is serialized with the shared project options. The relative path equals the
        // data source's StaticJsonRelativePath.
        await AtomicFiles.WriteTextAsync(SafePaths.ResolveWithin(root, "data/jobs-snapshot.json"), document.ToJsonString(ProjectJson.Options), cancellationToken);
    }

    /// <summary>
    /// Sets up the baseline shared by all three acceptance projects: automatic quality with touch,
    /// gamepad and camera collision on; SEO text copied from name and description; a disabled PWA
    /// entry; the full prefab library; a local-folder publishing profile; and the responsive HUD
    /// document. No worlds are added here, so each caller adds its own and sets InitialWorldId.
    /// </summary>
    private static WorldForgeProject BaseAcceptance(string name, string description, PlayerControllerType controller)
    {
        var project = new WorldForgeProject { Name = name, Description = description };
        project.Settings = new ProjectSettings { Controller = controller, QualityProfile = QualityProfile.Auto, TouchControls = true, GamepadEnabled = true, CameraCollision = true };
        project.Seo = new SeoSettings { Title = name, Description = description, OpenGraphTitle = name, OpenGraphDescription = description, AccessibleFallbackHtml = description };
        // The short name is cut to its first 12 characters. A 19-character name such as "Connected
        // Demo Site" becomes "Connected De", while a name of 12 or fewer characters is kept whole.
        project.Pwa = new PwaSettings { Enabled = false, Name = name, ShortName = name.Length <= 12 ? name : name[..12] };
        project.Prefabs.AddRange(PrefabLibrary.CreateAll());
        // This single profile exports to exports/production, the same destination Create uses for
        // non-acceptance projects.
        project.PublishingProfiles.Add(new PublishingProfile { Name = "Isolated acceptance export", Kind = PublishKind.LocalFolder, Destination = "exports/production" });
        project.UiDocuments.Add(new UiDocument { Name = "Responsive HUD", Kind = "Hud", Properties = new JsonObject { ["showWorldName"] = true, ["showPrompt"] = true, ["mobileJoystick"] = true } });
        return project;
    }

    /// <summary>
    /// Builds a hub world plus one world per province. Each province world gets a kiosk repeated
    /// from the jobs snapshot by a data binding, two-way portals with the hub, a multiplayer
    /// staging entity and a community booth.
    /// </summary>
    private static WorldForgeProject CreateJobsAcceptance(string name)
    {
        var project = BaseAcceptance(name, "Isolated South African multi-province job-world acceptance project using an editable offline data snapshot.", PlayerControllerType.ThirdPerson);
        // These values override the third-person settings that BaseAcceptance left at their
        // defaults.
        project.Settings.MovementSpeed = 5.5; project.Settings.MobileTriangleBudget = 180000;
        // The hub is built with the job-search template, so CreateWorld also gives it a Job Kiosk.
        // Only province worlds get a binding, though.
        var hub = CreateWorld("South Africa Jobs Hub", "Job-search world"); hub.Seo.Title = "South African Jobs World"; hub.Seo.Description = "Explore job opportunities by province in an accessible interactive world.";
        // Both components sit on one entity at the origin, so only their settings matter, not
        // their placement.
        hub.Entities.Add(Entity("Adventure Interfaces", new(0,0,0), Component("Inventory", ("capacity",40),("showHud",true)), Component("Minimap", ("enabled",true),("size",180),("range",45),("showPortals",true))));
        // These multiplayer values are repeated on every province world below, so all worlds share
        // one room id and one local endpoint.
        hub.Entities.Add(Entity("Local Multiplayer Staging Adapter", new(0,0,0), Component("Multiplayer", ("enabled",true),("endpoint","ws://127.0.0.1:49124"),("roomId","valdetix-jobs-acceptance"),("displayName","Acceptance Explorer"),("role","moderator"),("chatEnabled",true),("moderationEnabled",true),("maxMessageLength",500),("reconnectSeconds",2))));
        hub.Entities.Add(Entity("Return to VALDETIX Jobs Website", new(0,1.4,9), Component("Mesh", ("geometry","torus"),("color","#FFB547")), Component("Portal", ("kind","externalUrl"),("url","https://jobs.example/"),("prompt","Open the normal VALDETIX Jobs website"))));
        // The hub is added before any province world and becomes the starting world.
        project.Worlds.Add(hub); project.InitialWorldId = hub.Id;
        // Points at the file MaterializeTemplateFilesAsync writes and reads records from its
        // "records" array, with PageSize 50 and CacheSeconds 300. The id jobs-snapshot is what
        // each binding refers to through source.Id.
        var source = new DataSourceDefinition { Id="jobs-snapshot", Name="Isolated jobs snapshot", Kind=DataSourceKind.StaticJson, StaticJsonRelativePath="data/jobs-snapshot.json", RecordsJsonPath="records", PageSize=50, CacheSeconds=300 };
        project.DataSources.Add(source);
        // The order of this array decides where each hub portal is placed and the numeric suffixes
        // of the binding ids and saved-job item ids.
        var provinces = new[]{"Gauteng","Western Cape","KwaZulu-Natal","Eastern Cape","Free State","Limpopo","Mpumalanga","North West","Northern Cape"};
        for (var i = 0; i < provinces.Length; i++)
        {
            // Each world is built with the job-search template so that CreateWorld adds a Job
            // Kiosk. The First lookup on the next line throws InvalidOperationException if that
            // entity is absent.
            var province = provinces[i]; var world = CreateWorld(province, "Job-search world"); world.Seo.Title = province + " jobs"; world.Seo.Description = "Browse the isolated acceptance snapshot for " + province + ".";
            var kiosk = world.Entities.First(x => x.Name == "Job Kiosk");
            world.Entities.Add(Entity("Local Multiplayer Staging Adapter", new(0,0,0), Component("Multiplayer", ("enabled",true),("endpoint","ws://127.0.0.1:49124"),("roomId","valdetix-jobs-acceptance"),("displayName","Acceptance Explorer"),("role","moderator"),("chatEnabled",true),("moderationEnabled",true),("maxMessageLength",500),("reconnectSeconds",2))));
            // The kiosk's Text3D and its existing HtmlOverlay are both targets of this province's
            // binding mappings, so each repeated kiosk shows the job title twice.
            kiosk.Components.Add(Component("Text3D", ("text", province + " opportunities"), ("color","#EAF6FF"), ("size",0.28)));
            // The item id uses the 1-based index; for example, the third province, Eastern Cape,
            // gives saved-job-3.
            kiosk.Components.Add(Component("Pickup", ("itemId","saved-job-"+(i+1)), ("itemName","Saved " + province + " job"), ("quantity",1), ("message","Job saved locally in this session")));
            // The booth is added with a with-expression so its interaction behaviour, an OpenUrl
            // action to a fixed page, replaces the empty behaviour list.
            world.Entities.Add(Entity("WhatsApp Community Booth", new(-4,1,-1), Component("Mesh", ("geometry","box"),("color","#25D366")), Component("Interaction", ("prompt","Open WhatsApp community information")))
                with { Behaviors = [Behavior("Open WhatsApp information", "interact", Action("OpenUrl", ("url","https://jobs.example/whatsapp-groups/")))] });
            project.Worlds.Add(world);
            // Hub portals are laid out five to a row, 4 units apart, using x = -8 + (i mod 5)·4
            // and z = -6 - (i div 5)·4. So i = 0 sits at (-8, -6), i = 4 at (8, -6), i = 5 wraps
            // to (-8, -10) and i = 8 lands at (4, -10). Each province's return portal sits at z =
            // 8.
            AddPortal(hub, world, "Enter " + province, new(-8 + i % 5 * 4, 1.4, -6 - i / 5 * 4)); AddPortal(world, hub, "Return to South Africa hub", new(0,1.4,8));
            // Repeats the kiosk for up to eight snapshot records whose province equals this
            // world's, sorted by title, in a two-column grid spaced (3.5, 0, -3). Each copy shows
            // the title in Text3D and HtmlOverlay and is named with a "Job · " prefix. Binding ids
            // run jobs-1 to jobs-9.
            project.DataBindings.Add(new SceneDataBinding { Id="jobs-"+(i+1), Name=province+" job kiosks", DataSourceId=source.Id, WorldId=world.Id, EntityId=kiosk.Id, Mode=DataBindingMode.Repeat, MaxItems=8, FilterPath="province", FilterEquals=province, SortPath="title", Layout="grid", Columns=2, Spacing=new(3.5,0,-3), Mappings=[new(){SourcePath="title",TargetPath="component.Text3D.text"},new(){SourcePath="title",TargetPath="component.HtmlOverlay.text"},new(){SourcePath="title",TargetPath="name",Prefix="Job · "}] });
        }
        // These two panels are added after every world is built and sit beside the HUD that
        // BaseAcceptance already added.
        project.UiDocuments.Add(new UiDocument { Name="Saved jobs", Kind="Panel", Properties=new JsonObject{["title"]="Saved jobs",["body"]="Saved-job tokens are kept in the current session inventory. Open Inventory to review them."} });
        project.UiDocuments.Add(new UiDocument { Name="Controls and accessibility", Kind="Panel", Properties=new JsonObject{["title"]="Controls",["body"]="Use keyboard, mouse, touch joystick or gamepad. Quality adapts to measured frame rate and reduced motion can be selected in project settings."} });
        return project;
    }

    /// <summary>
    /// Builds five themed worlds joined in a one-way portal ring, using the vehicle controller.
    /// </summary>
    private static WorldForgeProject CreateConnectedBusinessAcceptance(string name)
    {
        var project = BaseAcceptance(name, "Five independently editable business and exploration worlds connected through validated portals.", PlayerControllerType.Vehicle);
        // Boutique
        var boutique = CreateWorld("Clothing Boutique", "Clothing store"); boutique.Entities.Add(Entity("Menswear Shelf", new(-4,1,-4), Component("Mesh",("geometry","box"),("size",new JsonArray(3,2,.6)),("color","#314C8C")), Component("Interaction",("prompt","Inspect menswear"))));
        boutique.Entities.Add(Entity("Womenswear Display", new(4,1,-4), Component("Mesh",("geometry","cylinder"),("color","#FF5E8A")), Component("Interaction",("prompt","Inspect featured clothing"))) with { Behaviors=[Behavior("Product details","interact",Action("ShowPanel",("title","Featured clothing"),("content","Editable product inspection with contact and purchase actions."))) ] });
        // Software
        var software = CreateWorld("VALDETIX Software Showcase", "Business landing world"); software.Entities.Add(Entity("Services Console", new(-3,1,-4), Component("Mesh",("geometry","box"),("color","#31D7E5")), Component("Interaction",("prompt","Explore software services"))) with { Behaviors=[Behavior("Services","interact",Action("ShowPanel",("title","VALDETIX Software services"),("content","Web systems, desktop utilities, automation and managed integrations.")))] });
        software.Entities.Add(Entity("Downloads Console", new(3,1,-4), Component("Mesh",("geometry","box"),("color","#7D6BFF")), Component("Interaction",("prompt","Open downloads"))) with { Behaviors=[Behavior("Downloads","interact",Action("OpenUrl",("url","https://software.example/downloads/")))] });
        // Space
        var space = CreateWorld("Solar System Flight", "Space world"); space.Entities.Add(Entity("Sun", new(0,2,-12), Component("Mesh",("geometry","sphere"),("radius",2.4),("color","#FFB547"),("emissive","#FF8A00")), Component("Text3D",("text","Sun · artistic scale"),("size",.4))));
        var planets = new[]{"Mercury","Venus","Earth","Mars","Jupiter","Saturn","Uranus","Neptune"};
        // Planet i sits at x = -10 + 3i and z = -18 - 2i with radius 0.35 + 0.06i. So Mercury is
        // at (-10, -18) with radius 0.35 and Neptune at (11, -32) with radius 0.77. Only index 2
        // gets the blue colour.
        for(var i=0;i<planets.Length;i++) space.Entities.Add(Entity(planets[i], new(-10+i*3,1,-18-i*2), Component("Mesh",("geometry","sphere"),("radius",0.35+i*0.06),("color",i==2?"#3188FF":"#A9B4C8")), Component("Text3D",("text",planets[i]),("size",0.24))));
        // Reef and Boat
        var reef = CreateWorld("Underwater Reef", "Underwater reef expedition"); var harbour = CreateWorld("Boat Harbour", "Ocean and island showcase");
        harbour.Entities.Add(Entity("Explorer Boat", new(0,.7,-3), Component("Mesh",("geometry","box"),("size",new JsonArray(3.5,.8,1.6)),("color","#F5F7FA")), Component("Interaction",("prompt","Read vessel controls"))) with { Behaviors=[Behavior("Boat controls","interact",Action("ShowPanel",("title","Vessel controls"),("content","Vehicle controls use WASD, Space and Ctrl. Replace this procedural vessel with an imported GLB when desired.")))] });
        // The order added here defines the portal ring below, and the boutique is the starting
        // world.
        project.Worlds.AddRange([boutique,software,space,reef,harbour]); project.InitialWorldId=boutique.Id;
        // Links each world in project.Worlds to the next one, and (i + 1) % Count wraps the last
        // back to the first. So the harbour leads to the boutique. Every ring portal sits at (0,
        // 1.4, -8), and no return portals are added.
        for(var i=0;i<project.Worlds.Count;i++){var next=project.Worlds[(i+1)%project.Worlds.Count];AddPortal(project.Worlds[i],next,"Travel to "+next.Name,new(0,1.4,-8));}
        // Added after the ring, so the software world holds both its ring portal and this
        // external-URL portal.
        software.Entities.Add(Entity("Portal to VALDETIX Jobs", new(6,1.4,-3), Component("Mesh",("geometry","torus"),("color","#28D7A1")), Component("Portal",("kind","externalUrl"),("url","https://jobs.example/"),("prompt","Open VALDETIX Jobs"))));
        project.UiDocuments.Add(new UiDocument{Name="World guide",Kind="Panel",Properties=new JsonObject{["title"]="Connected worlds",["body"]="Use the world navigation or in-scene energy portals to visit Boutique, Software, Solar Flight, Reef and Boat Harbour."}});
        return project;
    }

    /// <summary>
    /// Builds a single orbit-controlled business world with reduced motion on by default and
    /// post-processing off.
    /// </summary>
    private static WorldForgeProject CreateAcmeAcceptance(string name)
    {
        var project = BaseAcceptance(name, "A restrained conventional commercial website proving WorldForge is not limited to game-like experiences.", PlayerControllerType.Orbit);
        project.Settings.ReducedMotionDefault = true; project.Settings.PostProcessingEnabled = false;
        // Background and fog share one colour so distant geometry fades into the backdrop.
        var world = CreateWorld("ACME Business Centre", "Business landing world"); world.Environment.BackgroundColor="#101827"; world.Environment.FogColor="#101827"; world.Environment.FogDensity=.003;
        world.Entities.Add(Entity("ACME Reception", new(0,1,-4), Component("Mesh",("geometry","box"),("size",new JsonArray(6,2,1)),("color","#244A73")), Component("Text3D",("text","ACME INDUSTRIES"),("color","#FFFFFF"),("size",.5))));
        // Each tuple is service name, x position along the z = -7 row (-5, 0 and 5), and the panel
        // text shown on interaction. The loop variable is called nameService because name is
        // already the method parameter.
        var services = new[]{("Consulting",-5,"Strategy and implementation support."),("Engineering",0,"Secure, maintainable digital systems."),("Support",5,"Practical operational assistance.")};
        foreach(var (nameService,x,desc) in services) world.Entities.Add(Entity(nameService+" Service", new(x,1,-7), Component("Mesh",("geometry","box"),("size",new JsonArray(3.5,2.4,.7)),("color","#1E6A88")), Component("Text3D",("text",nameService),("color","#FFFFFF"),("size",.32)), Component("Interaction",("prompt","Read about " + nameService))) with { Behaviors=[Behavior(nameService,"interact",Action("ShowPanel",("title",nameService),("content",desc)))] });
        // OpenUi names a UI document, so this uiName must equal the Name of the ContactForm
        // document added below.
        world.Entities.Add(Entity("Contact Reception", new(0,1,1), Component("Mesh",("geometry","cylinder"),("color","#31D7E5")), Component("Interaction",("prompt","Open contact form"))) with { Behaviors=[Behavior("Contact","interact",Action("OpenUi",("uiName","Contact ACME")))] });
        project.Worlds.Add(world); project.InitialWorldId=world.Id;
        // Adds an about panel and the contact form that the reception entity opens by name.
        project.UiDocuments.AddRange([new UiDocument{Name="About ACME",Kind="Panel",Properties=new JsonObject{["title"]="ACME Industries",["body"]="A fictional acceptance-test company demonstrating a calm, accessible commercial presentation."}},new UiDocument{Name="Contact ACME",Kind="ContactForm",Properties=new JsonObject{["title"]="Contact ACME",["body"]="This safe demo refuses submission until an HTTPS endpoint is configured.",["endpoint"]="",["submitText"]="Send enquiry"}}]);
        return project;
    }
}

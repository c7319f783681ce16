/*
 * Checks a WorldForge project for problems and collects every finding as a ValidationIssue with a
 * severity, code, message and location, so one call reports all problems at once. Validate walks a
 * fixed order: project header, then each world's camera bookmarks and entities with their
 * components and behavior actions, then assets, settings, scripts, data sources, bindings and
 * finally quest graphs. ID sets built early are reused by later reference checks; the project-wide
 * entity ID set is filled during the world pass before quest nodes read it. Numeric properties go
 * through Number, which parses invariant-culture text and falls back to a per-property default,
 * and HasParentCycle follows parent links. Passing a root directory adds file-existence checks on
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
namespace WorldForge.Core;
/// <summary>
/// Stateless validator: each Validate call builds its own issue list, so one instance can be reused
/// across projects.
/// </summary>
public sealed class ProjectValidator
{
 /// <summary>
 /// Returns issues in the order the checks run, with no de-duplication. Locations are slash-joined
 /// paths such as world/entity/component, or a settings key or an ID. When root is null, only the
 /// in-memory project is checked and the asset and static-data file checks are skipped.
 /// </summary>
 public IReadOnlyList<ValidationIssue> Validate(WorldForgeProject project,string? root=null)
 {
  var issues=new List<ValidationIssue>();
  // Local helper closing over the issues list; the severities used below are "Fatal", "Error",
  // "Warning" and "Info".
  void Add(string severity,string code,string message,string location)=>issues.Add(new(){Severity=severity,Code=code,Message=message,Location=location});
  // A newer schema is reported as Fatal, but validation still continues so the remaining checks
  // also run.
  if(project.SchemaVersion>WorldForgeVersion.ProjectSchema)Add("Fatal","SCHEMA_NEWER",$"Project schema {project.SchemaVersion} is newer than this editor supports.","project.json");
  if(string.IsNullOrWhiteSpace(project.Name))Add("Error","PROJECT_NAME","Project name is required.","project.name");
  // World IDs are matched case-insensitively here, so an initial world of "Main" matches a world
  // with ID "main". Portal destinations and quest node worlds are also checked against this set.
  var worldIds=project.Worlds.Select(x=>x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
  if(project.Worlds.Count==0)Add("Error","NO_WORLDS","Project must contain at least one world.","worlds");
  // With an empty world list both NO_WORLDS and INITIAL_WORLD are reported, because the set is
  // empty too.
  if(!worldIds.Contains(project.InitialWorldId))Add("Error","INITIAL_WORLD","Initial world reference is missing.","initialWorldId");
  // Collects entity IDs from every world, case-insensitively; quest nodes later check their
  // EntityId against this combined set.
  var entityIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var world in project.Worlds)
  {
   if(string.IsNullOrWhiteSpace(world.Name))Add("Error","WORLD_NAME","World name is required.",world.Id);
   // Bookmark IDs only need to be unique within one world; each world gets a fresh set.
   var bookmarkIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var bookmark in world.CameraBookmarks)
   {
    if(!bookmarkIds.Add(bookmark.Id))Add("Error","CAMERA_BOOKMARK_DUPLICATE","Duplicate camera bookmark ID "+bookmark.Id+'.',world.Id);
    if(string.IsNullOrWhiteSpace(bookmark.Name))Add("Error","CAMERA_BOOKMARK_NAME","Camera bookmark name is required.",world.Id+'/'+bookmark.Id);
    // The field-of-view range is inclusive: 10 and 150 pass, 9.5 or 151 fail.
    if(bookmark.FieldOfView<10||bookmark.FieldOfView>150)Add("Error","CAMERA_BOOKMARK_FOV","Camera bookmark "+bookmark.Name+" field of view must be between 10 and 150.",world.Id+'/'+bookmark.Id);
   }
   // Entities are scanned twice. This first pass fills localIds completely, so a child listed
   // before its parent is not reported as having a missing parent in the second pass.
   var localIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var entity in world.Entities)
   {
    // Duplicate IDs are reported per world; the same ID in two different worlds is not flagged.
    if(!localIds.Add(entity.Id))Add("Error","DUP_ENTITY","Duplicate entity ID "+entity.Id+".",world.Id);
    entityIds.Add(entity.Id);
   }
   foreach(var entity in world.Entities)
   {
    // Parent references resolve only within the same world, case-insensitively through localIds.
    if(!string.IsNullOrWhiteSpace(entity.ParentId)&&!localIds.Contains(entity.ParentId))Add("Error","BROKEN_PARENT",entity.Name+" references missing parent "+entity.ParentId+'.',world.Id+'/'+entity.Id);
    // Runs a fresh parent walk for each entity, so every entity whose ancestor chain loops gets
    // its own PARENT_CYCLE issue.
    if(HasParentCycle(entity,world.Entities))Add("Error","PARENT_CYCLE",entity.Name+" is part of a parent-child cycle.",world.Id+'/'+entity.Id);
    // Component types are compared as exact, case-sensitive strings here and in every later
    // component loop.
    foreach(var portal in entity.Components.Where(x=>x.Type=="Portal"))
    {
     // A portal without a kind is treated as a world portal. Kinds other than "world" and
     // "externalUrl" get no further check.
     var kind=portal.Properties["kind"]?.GetValue<string>()??"world";
     if(kind.Equals("world",StringComparison.OrdinalIgnoreCase))
     {
      var destination=portal.Properties["destinationWorldId"]?.GetValue<string>()??"";
      // A missing destinationWorldId is replaced by an empty string, which then fails the lookup
      // in worldIds.
      if(!worldIds.Contains(destination))Add("Error","BROKEN_PORTAL","Portal "+entity.Name+" references missing world "+destination+'.',world.Id+'/'+entity.Id);
     }
     else if(kind.Equals("externalUrl",StringComparison.OrdinalIgnoreCase)&&
      !System.Uri.TryCreate(portal.Properties["url"]?.GetValue<string>(),System.UriKind.Absolute,out _))
      Add("Error","PORTAL_URL","Portal "+entity.Name+" has an invalid external URL.",world.Id+'/'+entity.Id);
    }
    // Only the first Collider and the first RigidBody on the entity are examined; any extra ones
    // are ignored.
    var collider=entity.Components.FirstOrDefault(x=>x.Type=="Collider");
    var rigidBody=entity.Components.FirstOrDefault(x=>x.Type=="RigidBody");
    if(rigidBody!=null&&collider==null)Add("Error","PHYSICS_COLLIDER","Rigid body "+entity.Name+" requires a Collider component.",world.Id+'/'+entity.Id);
    if(rigidBody!=null)
    {
     // Body type defaults to "dynamic" and is compared case-sensitively, so "Dynamic" is reported
     // as unsupported.
     var bodyType=rigidBody.Properties["bodyType"]?.ToString()??"dynamic";
     if(bodyType!="dynamic"&&bodyType!="fixed"&&bodyType!="kinematic")
      Add("Error","PHYSICS_BODY_TYPE",entity.Name+" has unsupported body type "+bodyType+'.',$"{world.Id}/{entity.Id}/{rigidBody.Id}");
     // Mass defaults to 1 when absent or unparseable. The allowed range excludes zero and includes
     // 100000.
     var mass=Number(rigidBody,"mass",1);
     if(mass<=0||mass>100000)Add("Error","PHYSICS_MASS",entity.Name+" mass must be greater than zero and no more than 100000.",$"{world.Id}/{entity.Id}/{rigidBody.Id}");
     // A parented dynamic body still counts as valid; it only raises a warning because exported
     // physics works in world space.
     if(!string.IsNullOrWhiteSpace(entity.ParentId)&&bodyType=="dynamic")Add("Warning","PHYSICS_PARENT","Dynamic body "+entity.Name+" is parented; exported physics uses world-space transforms.",world.Id+'/'+entity.Id);
    }
    if(collider!=null)
    {
     // Defaults: layer 0, mask 65535, restitution 0.1 and friction 0.7. The default values all lie
     // inside the ranges checked below.
     var layer=Number(collider,"collisionLayer",0);
     var mask=Number(collider,"collisionMask",65535);
     var restitution=Number(collider,"restitution",0.1);
     var friction=Number(collider,"friction",0.7);
     // Layer must be within 0–15 and mask within 0–65535, both ends inclusive. One combined issue
     // covers either value.
     if(layer<0||layer>15||mask<0||mask>65535)Add("Error","PHYSICS_LAYER",entity.Name+" collision layer/mask is outside the supported range.",$"{world.Id}/{entity.Id}/{collider.Id}");
     // Restitution must lie in 0–1. Friction has only a lower bound of zero.
     if(restitution<0||restitution>1||friction<0)Add("Error","PHYSICS_MATERIAL",entity.Name+" collider friction/restitution is invalid.",$"{world.Id}/{entity.Id}/{collider.Id}");
    }
    foreach(var projectile in entity.Components.Where(x=>x.Type=="Projectile"))
    {
     // Missing values fall back to speed 18, lifetime 5 seconds and radius 0.12, so a bare
     // Projectile component passes. Only explicit values of zero or less fail.
     if(Number(projectile,"speed",18)<=0||Number(projectile,"lifetimeSeconds",5)<=0||Number(projectile,"radius",0.12)<=0)
      Add("Error","PROJECTILE_VALUES",entity.Name+" projectile speed, radius and lifetime must be positive.",$"{world.Id}/{entity.Id}/{projectile.Id}");
    }
    foreach(var water in entity.Components.Where(x=>x.Type=="Water"))
    {
     // Water mode defaults to "simple" and must match "simple" or "advanced" exactly, including
     // case.
     var mode=water.Properties["mode"]?.ToString()??"simple";
     if(mode!="simple"&&mode!="advanced")Add("Error","WATER_MODE",entity.Name+" water mode must be simple or advanced.",$"{world.Id}/{entity.Id}/{water.Id}");
     // Width and depth default to 20 and each must be greater than 0 and no more than 100000.
     if(Number(water,"width",20)<=0||Number(water,"depth",20)<=0||Number(water,"width",20)>100000||Number(water,"depth",20)>100000)
      Add("Error","WATER_SIZE",entity.Name+" water width and depth must be positive and no more than 100000.",$"{world.Id}/{entity.Id}/{water.Id}");
     // Despite the message, these shader values are checked in both modes. flowSpeed and
     // reflectivity must be within 0–1, and scale must be above zero.
     if(Number(water,"flowSpeed",0.03)<0||Number(water,"flowSpeed",0.03)>1||Number(water,"reflectivity",0.18)<0||Number(water,"reflectivity",0.18)>1||Number(water,"scale",2)<=0)
      Add("Error","WATER_SHADER_VALUES",entity.Name+" advanced water flow, reflectivity or scale is invalid.",$"{world.Id}/{entity.Id}/{water.Id}");
     var textureSize=Number(water,"textureSize",512);
     // Only the four exact sizes pass. For example, "300" parses to 300 and fails, while "512.0"
     // parses to 512 and passes.
     if(textureSize!=128&&textureSize!=256&&textureSize!=512&&textureSize!=1024)Add("Error","WATER_TEXTURE_SIZE",entity.Name+" water texture size must be 128, 256, 512 or 1024.",$"{world.Id}/{entity.Id}/{water.Id}");
    }
    foreach(var globe in entity.Components.Where(x=>x.Type=="DataGlobe"))
    {
     // Radius defaults to 2.4 and must be above zero and no more than 10000. Rotation speed
     // defaults to 0.08 and may be negative, down to −10.
     if(Number(globe,"radius",2.4)<=0||Number(globe,"radius",2.4)>10000)Add("Error","GLOBE_RADIUS",entity.Name+" globe radius must be positive and no more than 10000.",$"{world.Id}/{entity.Id}/{globe.Id}");
     if(Number(globe,"rotationSpeed",0.08)<-10||Number(globe,"rotationSpeed",0.08)>10)Add("Error","GLOBE_ROTATION",entity.Name+" globe rotation speed must be between -10 and 10.",$"{world.Id}/{entity.Id}/{globe.Id}");
     // The layers property must be a JSON array. When it is absent or any other JSON kind, one
     // GLOBE_LAYERS issue is added and the per-layer checks are skipped.
     if(globe.Properties["layers"] is not JsonArray layers)Add("Error","GLOBE_LAYERS",entity.Name+" globe requires a layers array.",$"{world.Id}/{entity.Id}/{globe.Id}");
     else
     {
      // The layer limit only adds an issue; all layers are still checked below.
      if(layers.Count>100)Add("Error","GLOBE_LAYER_LIMIT",entity.Name+" globe exceeds the 100-layer safety limit.",$"{world.Id}/{entity.Id}/{globe.Id}");
      var layerIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach(var node in layers)
      {
       // A non-object entry is reported and skipped, so one bad entry does not stop checks on the
       // remaining layers.
       if(node is not JsonObject layer)
       {
        Add("Error","GLOBE_LAYER_OBJECT",entity.Name+" contains a non-object globe layer.",$"{world.Id}/{entity.Id}/{globe.Id}");
        continue;
       }
       var layerId=layer["id"]?.ToString()??"";
       // The layer type is lowercased before matching, so "Points" is accepted as "points".
       var layerType=layer["type"]?.ToString()?.ToLowerInvariant()??"";
       // A blank ID and a repeated ID (case-insensitive) raise the same issue code.
       if(string.IsNullOrWhiteSpace(layerId)||!layerIds.Add(layerId))Add("Error","GLOBE_LAYER_ID",entity.Name+" globe layer IDs must be present and unique.",$"{world.Id}/{entity.Id}/{globe.Id}");
       if(layerType is not ("points" or "arcs" or "rings" or "labels" or "heat"))
        Add("Error","GLOBE_LAYER_TYPE",$"{entity.Name} globe layer {layerId} has unsupported type {layerType}.",$"{world.Id}/{entity.Id}/{globe.Id}/{layerId}");
       // Defaults: opacity 1, size 0.07 and altitude 0.02. Opacity must be within 0–1, size above
       // zero, and altitude within 0–10.
       if(Number(layer,"opacity",1)<0||Number(layer,"opacity",1)>1||Number(layer,"size",0.07)<=0||Number(layer,"altitude",0.02)<0||Number(layer,"altitude",0.02)>10)
        Add("Error","GLOBE_LAYER_VALUES",entity.Name+" globe layer "+layerId+" has invalid opacity, size or altitude.",$"{world.Id}/{entity.Id}/{globe.Id}/{layerId}");
       if(layer["records"] is not JsonArray records)
        Add("Error","GLOBE_RECORDS",entity.Name+" globe layer "+layerId+" requires a records array.",$"{world.Id}/{entity.Id}/{globe.Id}/{layerId}");
       else
       {
        // As with the layer limit, exceeding 5000 records is reported while every record is still
        // checked.
        if(records.Count>5000)Add("Error","GLOBE_RECORD_LIMIT",entity.Name+" globe layer "+layerId+" exceeds the 5000-record safety limit.",$"{world.Id}/{entity.Id}/{globe.Id}/{layerId}");
        foreach(var recordNode in records)
        {
         if(recordNode is not JsonObject record)
         {
          Add("Error","GLOBE_RECORD_OBJECT",entity.Name+" globe layer "+layerId+" contains a non-object record.",$"{world.Id}/{entity.Id}/{globe.Id}/{layerId}");
          continue;
         }
         // NaN is used as the fallback so that a missing or non-numeric lat or lng fails the
         // IsFinite test instead of passing as some default coordinate.
         var lat=Number(record,"lat",double.NaN);
         var lng=Number(record,"lng",double.NaN);
         // Latitude must lie in −90..90 and longitude in −180..180, both inclusive. For example,
         // lat 91 fails and lng −180 passes.
         if(!double.IsFinite(lat)||lat<-90||lat>90||!double.IsFinite(lng)||lng<-180||lng>180)
          Add("Error","GLOBE_COORDINATE",entity.Name+" globe layer "+layerId+" contains an invalid latitude/longitude.",$"{world.Id}/{entity.Id}/{globe.Id}/{layerId}");
         // Only arc layers need a second coordinate pair; its checks mirror the start point's,
         // with the same NaN fallback.
         if(layerType=="arcs")
         {
          var endLat=Number(record,"endLat",double.NaN);
          var endLng=Number(record,"endLng",double.NaN);
          if(!double.IsFinite(endLat)||endLat<-90||endLat>90||!double.IsFinite(endLng)||endLng<-180||endLng>180)
           Add("Error","GLOBE_ARC_COORDINATE",entity.Name+" globe arc layer "+layerId+" contains an invalid destination.",$"{world.Id}/{entity.Id}/{globe.Id}/{layerId}");
         }
        }
       }
      }
     }
    }
    foreach(var underwater in entity.Components.Where(x=>x.Type=="Underwater"))
    {
     // The underwater area defaults to 60 by 60. Each side must be above zero and no more than
     // 100000.
     if(Number(underwater,"width",60)<=0||Number(underwater,"depth",60)<=0||Number(underwater,"width",60)>100000||Number(underwater,"depth",60)>100000)
      Add("Error","UNDERWATER_SIZE",entity.Name+" underwater width and depth must be positive and no more than 100000.",$"{world.Id}/{entity.Id}/{underwater.Id}");
     // Level and floor are only required to be finite. Their defaults of 8 and 0 are used when the
     // values are absent.
     if(!double.IsFinite(Number(underwater,"waterLevel",8))||!double.IsFinite(Number(underwater,"floorY",0)))
      Add("Error","UNDERWATER_LEVEL",entity.Name+" underwater level and floor must be finite.",$"{world.Id}/{entity.Id}/{underwater.Id}");
     if(Number(underwater,"fogDensity",0.035)<0||Number(underwater,"fogDensity",0.035)>0.5)
      Add("Error","UNDERWATER_FOG",entity.Name+" underwater fog density must be between 0 and 0.5.",$"{world.Id}/{entity.Id}/{underwater.Id}");
     // Caustic speed is checked by absolute value, so −10 through 10 passes. Intensity must be
     // within 0–5 and scale must be above 0 and no more than 100.
     if(Number(underwater,"causticsIntensity",0.75)<0||Number(underwater,"causticsIntensity",0.75)>5||Number(underwater,"causticsScale",4)<=0||Number(underwater,"causticsScale",4)>100||Math.Abs(Number(underwater,"causticsSpeed",0.55))>10)
      Add("Error","UNDERWATER_CAUSTICS",entity.Name+" caustic intensity, scale or speed is outside the supported range.",$"{world.Id}/{entity.Id}/{underwater.Id}");
    }
    foreach(var multiplayer in entity.Components.Where(x=>x.Type=="Multiplayer"))
    {
     // Endpoint checks apply only when enabled is true; a disabled component may carry any
     // endpoint.
     var enabled=multiplayer.Properties["enabled"]?.GetValue<bool>()??false;
     var endpoint=multiplayer.Properties["endpoint"]?.ToString()??"";
     // A wss endpoint passes on any host. ws passes only when the host is loopback. Other schemes,
     // and text that does not parse as an absolute URI, fail.
     if(enabled&&(!Uri.TryCreate(endpoint,UriKind.Absolute,out var socketUri)||(socketUri.Scheme!="wss"&&(socketUri.Scheme!="ws"||!socketUri.IsLoopback))))
      Add("Error","MULTIPLAYER_ENDPOINT",entity.Name+" requires WSS, or WS only on a loopback staging endpoint.",$"{world.Id}/{entity.Id}/{multiplayer.Id}");
     // The room ID is always required, even when multiplayer is disabled. A whitespace-only ID
     // fails, as does one longer than 100 characters.
     if(string.IsNullOrWhiteSpace(multiplayer.Properties["roomId"]?.ToString())||multiplayer.Properties["roomId"]?.ToString()?.Length>100)
      Add("Error","MULTIPLAYER_ROOM",entity.Name+" multiplayer room ID must contain 1-100 characters.",$"{world.Id}/{entity.Id}/{multiplayer.Id}");
     // The role defaults to "member" and is lowercased first, so "Admin" is accepted.
     var role=multiplayer.Properties["role"]?.ToString()?.ToLowerInvariant()??"member";
     if(role is not ("viewer"or"member"or"moderator"or"admin"))
      Add("Error","MULTIPLAYER_ROLE",entity.Name+" multiplayer role is unsupported.",$"{world.Id}/{entity.Id}/{multiplayer.Id}");
     // Message length must be within 1–4000 and reconnect time within 1–300 seconds. Defaults of
     // 500 and 5 apply when the values are absent.
     if(Number(multiplayer,"maxMessageLength",500)<1||Number(multiplayer,"maxMessageLength",500)>4000||Number(multiplayer,"reconnectSeconds",5)<1||Number(multiplayer,"reconnectSeconds",5)>300)
      Add("Error","MULTIPLAYER_LIMIT",entity.Name+" multiplayer message or reconnect limit is outside the supported range.",$"{world.Id}/{entity.Id}/{multiplayer.Id}");
    }
    foreach(var inventory in entity.Components.Where(x=>x.Type=="Inventory"))
    {
     // Capacity defaults to 24 and must be within 1–10000.
     if(Number(inventory,"capacity",24)<1||Number(inventory,"capacity",24)>10000)
      Add("Error","INVENTORY_CAPACITY",entity.Name+" inventory capacity must be between 1 and 10000.",$"{world.Id}/{entity.Id}/{inventory.Id}");
    }
    foreach(var pickup in entity.Components.Where(x=>x.Type=="Pickup"))
    {
     if(string.IsNullOrWhiteSpace(pickup.Properties["itemId"]?.ToString()))
      Add("Error","PICKUP_ITEM_ID",entity.Name+" pickup requires an item ID.",$"{world.Id}/{entity.Id}/{pickup.Id}");
     // The quantity defaults to 1. Only an explicit value below 1, such as 0, fails.
     if(Number(pickup,"quantity",1)<1)
      Add("Error","PICKUP_QUANTITY",entity.Name+" pickup quantity must be positive.",$"{world.Id}/{entity.Id}/{pickup.Id}");
    }
    foreach(var quest in entity.Components.Where(x=>x.Type=="Quest"))
    {
     if(string.IsNullOrWhiteSpace(quest.Properties["questId"]?.ToString()))
      Add("Error","QUEST_ID",entity.Name+" quest requires an ID.",$"{world.Id}/{entity.Id}/{quest.Id}");
     // As with pickups, requiredQuantity defaults to 1 and must be at least 1.
     if(Number(quest,"requiredQuantity",1)<1)
      Add("Error","QUEST_QUANTITY",entity.Name+" quest required quantity must be positive.",$"{world.Id}/{entity.Id}/{quest.Id}");
    }
    // Flattens all behaviors on the entity, so every action is checked regardless of which
    // behavior owns it.
    foreach(var action in entity.Behaviors.SelectMany(x=>x.Actions))
    {
     if(action.Type is "AddItem" or "RemoveItem" &&
        string.IsNullOrWhiteSpace(action.Parameters["itemId"]?.ToString()))
      Add("Error","ACTION_ITEM_ID",entity.Name+" "+action.Type+" action requires an item ID.",$"{world.Id}/{entity.Id}/{action.Id}");
     // The four quest action types all need a questId that resolves to a project quest graph or to
     // a Quest component in this same world.
     if(action.Type is "StartQuest" or "AdvanceQuest" or "ChooseQuestBranch" or "SetQuestState")
     {
      var questId=action.Parameters["questId"]?.ToString()??"";
      // Both lookups use exact, case-sensitive string equality, unlike the case-insensitive ID
      // sets used elsewhere.
      var exists=project.QuestGraphs.Any(x=>x.Id==questId)||
       world.Entities.SelectMany(x=>x.Components)
        .Any(x=>x.Type=="Quest"&&x.Properties["questId"]?.ToString()==questId);
      if(string.IsNullOrWhiteSpace(questId)||!exists)
       Add("Error","ACTION_QUEST_ID",entity.Name+" "+action.Type+" action references a missing quest.",$"{world.Id}/{entity.Id}/{action.Id}");
      if(action.Type=="ChooseQuestBranch")
      {
       // Transitions are searched only in quest graphs with the matching ID. A quest known only
       // through a Quest component therefore fails this transition check.
       var transitionId=action.Parameters["transitionId"]?.ToString()??"";
       var hasEdge=project.QuestGraphs.Where(x=>x.Id==questId).SelectMany(x=>x.Nodes)
        .SelectMany(x=>x.Transitions).Any(x=>x.Id==transitionId);
       if(string.IsNullOrWhiteSpace(transitionId)||!hasEdge)
        Add("Error","ACTION_QUEST_EDGE",entity.Name+" "+action.Type+" action references a missing quest transition.",$"{world.Id}/{entity.Id}/{action.Id}");
      }
     }
     // A missing state gives null, which matches none of the four names and so is reported.
     if(action.Type=="SetQuestState" && action.Parameters["state"]?.ToString()
      is not ("available" or "active" or "complete" or "failed"))
      Add("Error","ACTION_QUEST_STATE",entity.Name+" quest state action is invalid.",$"{world.Id}/{entity.Id}/{action.Id}");
    }
    foreach(var navigation in entity.Components.Where(x=>x.Type=="Navigation"))
    {
     // A missing or empty waypoint list is only a warning, because runtime route matching is used
     // instead.
     if(navigation.Properties["waypointIds"] is not JsonArray waypointIds||waypointIds.Count==0)
      Add("Warning","NAVIGATION_EMPTY",entity.Name+" has no explicit waypoint route; runtime route matching will be used.",$"{world.Id}/{entity.Id}/{navigation.Id}");
     else foreach(var node in waypointIds)
     {
      // Each listed ID must name an entity in this world that carries a Waypoint component; the ID
      // match is exact and case-sensitive.
      var waypointId=node?.ToString()??"";
      var waypoint=world.Entities.FirstOrDefault(x=>x.Id==waypointId);
      if(waypoint==null||!waypoint.Components.Any(x=>x.Type=="Waypoint"))
       Add("Error","NAVIGATION_WAYPOINT",entity.Name+" references missing or invalid waypoint "+waypointId+'.',$"{world.Id}/{entity.Id}/{navigation.Id}");
     }
     // Speed (default 2) and arrival distance (default 0.25) must both be above zero.
     if(Number(navigation,"speed",2)<=0||Number(navigation,"arrivalDistance",0.25)<=0)
      Add("Error","NAVIGATION_VALUES",entity.Name+" navigation speed and arrival distance must be positive.",$"{world.Id}/{entity.Id}/{navigation.Id}");
     if(Number(navigation,"agentRadius",0.35)<0||Number(navigation,"agentRadius",0.35)>20)
      Add("Error","NAVIGATION_RADIUS",entity.Name+" navigation agent radius must be between 0 and 20.",$"{world.Id}/{entity.Id}/{navigation.Id}");
     // The grid cell size is inclusive between 0.1 and 10. The search node limit is likewise
     // inclusive between 100 and 50000.
     if(Number(navigation,"gridCellSize",0.5)<0.1||Number(navigation,"gridCellSize",0.5)>10)
      Add("Error","NAVIGATION_GRID",entity.Name+" navigation grid cell size must be between 0.1 and 10.",$"{world.Id}/{entity.Id}/{navigation.Id}");
     if(Number(navigation,"maxSearchNodes",6000)<100||Number(navigation,"maxSearchNodes",6000)>50000)
      Add("Error","NAVIGATION_SEARCH_LIMIT",entity.Name+" maximum navigation search nodes must be between 100 and 50000.",$"{world.Id}/{entity.Id}/{navigation.Id}");
    }
    foreach(var obstacle in entity.Components.Where(x=>x.Type=="NavigationObstacle"))
     if(Number(obstacle,"padding",0.1)<0||Number(obstacle,"padding",0.1)>20)
      Add("Error","NAVIGATION_OBSTACLE_PADDING",entity.Name+" obstacle padding must be between 0 and 20.",$"{world.Id}/{entity.Id}/{obstacle.Id}");
    foreach(var surface in entity.Components.Where(x=>x.Type=="NavMeshSurface"))
    {
     var location=$"{world.Id}/{entity.Id}/{surface.Id}";
     var width=Number(surface,"width",30);
     var depth=Number(surface,"depth",30);
     var cell=Number(surface,"cellSize",0.75);
     var radius=Number(surface,"agentRadius",0.35);
     // The defaults of 30 by 30, cell 0.75, radius 0.35 and 20000 cells all fall inside the ranges
     // checked below.
     var maxCells=Number(surface,"maxCells",20000);
     if(width<0.5||width>2000||depth<0.5||depth>2000)Add("Error","NAVMESH_BOUNDS",entity.Name+" navmesh width and depth must be between 0.5 and 2000.",location);
     if(cell<0.1||cell>20)Add("Error","NAVMESH_CELL",entity.Name+" navmesh cell size must be between 0.1 and 20.",location);
     if(radius<0||radius>20)Add("Error","NAVMESH_RADIUS",entity.Name+" navmesh agent radius must be between 0 and 20.",location);
     if(maxCells<4||maxCells>100000)Add("Error","NAVMESH_LIMIT",entity.Name+" navmesh maximum cells must be between 4 and 100000.",location);
     // When either array is missing or empty, the surface is treated as not yet baked. This gives
     // a warning, and the geometry checks are skipped.
     if(surface.Properties["vertices"] is not JsonArray vertices || surface.Properties["triangles"] is not JsonArray triangles || vertices.Count==0 || triangles.Count==0)
      Add("Warning","NAVMESH_UNBAKED",entity.Name+" navmesh surface has not been baked.",location);
     else
     {
      // The data limits are reported, but triangle validation still proceeds.
      if(vertices.Count>150000 || triangles.Count>200000)Add("Error","NAVMESH_DATA_LIMIT",entity.Name+" baked navmesh exceeds safe geometry limits.",location);
      // Each triangle must be a three-element array of integers within [0, vertex count). With 4
      // vertices, [0,1,4] fails because 4 is out of range. Only the first bad triangle is
      // reported, and then the loop stops.
      for(var triangleIndex=0;triangleIndex<triangles.Count;triangleIndex++)
       if(triangles[triangleIndex] is JsonArray triangle && triangle.Count==3 &&
          triangle.All(x=>int.TryParse(x?.ToString(),out var index) && index>=0 && index<vertices.Count))
        continue;
       else
       {Add("Error","NAVMESH_TRIANGLE",$"{entity.Name} navmesh triangle {triangleIndex} contains invalid vertex indices.",location);break;}
      // A missing source hash is only a warning; the baked data is otherwise accepted.
      if(string.IsNullOrWhiteSpace(surface.Properties["sourceHash"]?.ToString()))Add("Warning","NAVMESH_HASH",entity.Name+" baked navmesh has no source hash and should be rebaked.",location);
     }
    }
    foreach(var animation in entity.Components.Where(x=>x.Type=="Animation"))
    {
     // Fewer than two keyframes, or no keyframes array at all, skips every other timeline check
     // for this component.
     if(animation.Properties["keyframes"] is not JsonArray keyframes||keyframes.Count<2)
      Add("Error","ANIMATION_KEYFRAMES",entity.Name+" timeline requires at least two keyframes.",$"{world.Id}/{entity.Id}/{animation.Id}");
     else
     {
      // Starting at −1 lets a first keyframe at time 0 pass. Each later time must then exceed the
      // previous one.
      double previous=-1;
      foreach(var node in keyframes)
      {
       // Times must parse as invariant-culture numbers and strictly increase. For 0, 0.5, 0.5 the
       // third frame fails. Only the first violation is reported, and then the scan stops.
       if(node is not JsonObject frame || !double.TryParse(frame["time"]?.ToString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var time) || time<0 || time<=previous)
       {
        Add("Error","ANIMATION_TIME",entity.Name+" timeline keyframe times must be non-negative and strictly increasing.",$"{world.Id}/{entity.Id}/{animation.Id}");
        break;
       }
       previous=time;
      }
      // Loop mode defaults to "repeat", and "pingPong" must keep that exact casing.
      var loop=animation.Properties["loop"]?.ToString()??"repeat";
      if(loop is not ("once"or"repeat"or"pingPong"))
       Add("Error","ANIMATION_LOOP",entity.Name+" timeline loop mode must be once, repeat or pingPong.",$"{world.Id}/{entity.Id}/{animation.Id}");
      // Time scale defaults to 1 and must be above zero and no more than 100.
      if(Number(animation,"timeScale",1)<=0||Number(animation,"timeScale",1)>100)
       Add("Error","ANIMATION_SPEED",entity.Name+" timeline time scale must be greater than zero and no more than 100.",$"{world.Id}/{entity.Id}/{animation.Id}");
     }
    }
    foreach(var machine in entity.Components.Where(x=>x.Type=="AnimationStateMachine"))
    {
     var location=$"{world.Id}/{entity.Id}/{machine.Id}";
     if(machine.Properties["states"] is not JsonArray states||states.Count==0)
      Add("Error","ANIM_SM_STATES",entity.Name+" animation state machine requires at least one state.",location);
     else
     {
      // Exceeding 200 states is reported, but every state is still checked.
      if(states.Count>200)Add("Error","ANIM_SM_LIMIT",entity.Name+" animation state machine exceeds 200 states.",location);
      var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Clip names may refer to the names of Animation timeline components on the same entity;
      // empty names are kept as empty strings.
      var timelineNames=entity.Components.Where(x=>x.Type=="Animation").Select(x=>x.Properties["name"]?.ToString()??"").ToHashSet(StringComparer.OrdinalIgnoreCase);
      // An AnimatedModel component counts as a possible clip source, so any clip name is then
      // accepted without a warning.
      var hasAnimatedModel=entity.Components.Any(x=>x.Type=="AnimatedModel");
      foreach(var stateNode in states)
      {
       if(stateNode is not JsonObject state){Add("Error","ANIM_SM_STATE",entity.Name+" contains an invalid animation state.",location);continue;}
       var name=state["name"]?.ToString()??"";
       var clip=state["clip"]?.ToString()??"";
       // State names must be non-blank and unique, compared case-insensitively; names is later
       // used to resolve the initial state and transition ends.
       if(string.IsNullOrWhiteSpace(name)||!names.Add(name))Add("Error","ANIM_SM_STATE_NAME",entity.Name+" animation state names must be present and unique.",location);
       if(string.IsNullOrWhiteSpace(clip))Add("Error","ANIM_SM_CLIP",entity.Name+" state "+name+" requires a clip or timeline name.",location);
       else if(!timelineNames.Contains(clip)&&!hasAnimatedModel)Add("Warning","ANIM_SM_CLIP_UNPROVEN",$"{entity.Name} state {name} references clip {clip}, but this entity has no matching timeline or animated model.",location);
       // Unlike Number, this parses the value directly with no fallback. A missing speed therefore
       // fails and must be above zero and no more than 100.
       if(!double.TryParse(state["speed"]?.ToString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var speed)||speed<=0||speed>100)
        Add("Error","ANIM_SM_SPEED",entity.Name+" state "+name+" speed must be greater than zero and no more than 100.",location);
       // blendSeconds is also required with no fallback and must lie within 0–10.
       if(!double.TryParse(state["blendSeconds"]?.ToString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var blend)||blend<0||blend>10)
        Add("Error","ANIM_SM_BLEND",entity.Name+" state "+name+" blend must be between 0 and 10 seconds.",location);
      }
      var initial=machine.Properties["initialState"]?.ToString()??"";
      // Must run after the state loop, because names holds only the states collected there.
      if(!names.Contains(initial))Add("Error","ANIM_SM_INITIAL",entity.Name+" initial animation state "+initial+" does not exist.",location);
      // A missing or non-object parameters value becomes null and is reported; every transition
      // then also fails its parameter check.
      var parameters=machine.Properties["parameters"] as JsonObject;
      if(parameters==null)Add("Error","ANIM_SM_PARAMETERS",entity.Name+" animation parameters must be a JSON object.",location);
      else if(parameters.Count>100)Add("Error","ANIM_SM_PARAMETER_LIMIT",entity.Name+" animation state machine exceeds 100 parameters.",location);
      // Transitions are optional. When the property is absent or not an array, no transition
      // checks run.
      if(machine.Properties["transitions"] is JsonArray transitions)
      {
       if(transitions.Count>500)Add("Error","ANIM_SM_TRANSITION_LIMIT",entity.Name+" animation state machine exceeds 500 transitions.",location);
       foreach(var transitionNode in transitions)
       {
        if(transitionNode is not JsonObject transition){Add("Error","ANIM_SM_TRANSITION",entity.Name+" contains an invalid animation transition.",location);continue;}
        var from=transition["from"]?.ToString()??"";
        var to=transition["to"]?.ToString()??"";
        var parameter=transition["parameter"]?.ToString()??"";
        var comparison=transition["operator"]?.ToString()??"equals";
        // A source of "*" is accepted as a wildcard; otherwise the source must be a known state.
        // The destination must always be a known state.
        if(from!="*"&&!names.Contains(from))Add("Error","ANIM_SM_FROM",entity.Name+" transition source "+from+" does not exist.",location);
        if(!names.Contains(to))Add("Error","ANIM_SM_TO",entity.Name+" transition destination "+to+" does not exist.",location);
        // Each transition must name an existing parameter key, whatever its operator, including
        // "triggered".
        if(parameters==null||!parameters.ContainsKey(parameter))Add("Error","ANIM_SM_PARAMETER",entity.Name+" transition parameter "+parameter+" does not exist.",location);
        if(comparison is not ("equals"or"notEquals"or"triggered"or"greater"or"greaterOrEqual"or"less"or"lessOrEqual"))
         Add("Error","ANIM_SM_OPERATOR",entity.Name+" transition operator "+comparison+" is invalid.",location);
        // Exit time is required as a number within 0–1; a missing value fails.
        if(!double.TryParse(transition["exitTime"]?.ToString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var exit)||exit<0||exit>1)
         Add("Error","ANIM_SM_EXIT",entity.Name+" transition exit time must be between 0 and 1.",location);
       }
      }
     }
    }
   }
  }
  // Asset IDs are matched case-insensitively for the reference checks below.
  var assetIds=project.Assets.Select(x=>x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
  foreach(var asset in project.Assets)
  {
   if(!SafePaths.IsSafeRelative(asset.RelativePath))Add("Error","ASSET_PATH","Unsafe asset path: "+asset.RelativePath,asset.Id);
   // A file check runs only when root is given. The asset path is resolved against root with
   // SafePaths.ResolveWithin.
   if(root!=null && !File.Exists(SafePaths.ResolveWithin(root,asset.RelativePath)))Add("Error","ASSET_MISSING","Asset file is missing: "+asset.RelativePath,asset.Id);
  }
  // Any component property whose key ends in "AssetId", matched case-insensitively, is treated as
  // an asset reference. A non-blank value that names no asset is reported.
  foreach(var world in project.Worlds)foreach(var entity in world.Entities)foreach(var component in entity.Components)
   foreach(var kv in component.Properties.Where(x=>x.Key.EndsWith("AssetId",StringComparison.OrdinalIgnoreCase)))
   {
    var assetId=kv.Value?.GetValue<string>()??"";
    if(!string.IsNullOrWhiteSpace(assetId)&&!assetIds.Contains(assetId))Add("Error","BROKEN_ASSET","Missing asset reference "+assetId+'.',$"{world.Id}/{entity.Id}/{component.Id}");
   }
  // Rebuilds the same set of AssetId property values, dropping empty ones, to find assets that no
  // component references. Only component properties count as references here.
  var references=project.Worlds.SelectMany(w=>w.Entities).SelectMany(e=>e.Components)
   .SelectMany(c=>c.Properties.Where(x=>x.Key.EndsWith("AssetId",StringComparison.OrdinalIgnoreCase)))
   .Select(x=>x.Value?.GetValue<string>()??"").Where(x=>x.Length>0).ToHashSet(StringComparer.OrdinalIgnoreCase);
  foreach(var unused in project.Assets.Where(x=>!references.Contains(x.Id)))Add("Info","UNUSED_ASSET","Asset is not referenced by a scene: "+unused.Name,unused.Id);
  // Duplicate content is found by grouping on the Sha256 text with the default case-sensitive
  // comparer. Assets with a blank hash are excluded, and each group yields one warning listing its
  // names.
  foreach(var duplicate in project.Assets.Where(x=>!string.IsNullOrWhiteSpace(x.Sha256)).GroupBy(x=>x.Sha256).Where(x=>x.Count()>1))
   Add("Warning","DUP_ASSET","Duplicate content: "+string.Join(", ",duplicate.Select(x=>x.Name)),"assets");
  // The triangle estimate is the sum of PolygonCount over all assets, whether or not they are
  // referenced.
  if(project.Assets.Sum(x=>x.PolygonCount)>project.Settings.MobileTriangleBudget)
   Add("Warning","MOBILE_TRIANGLES","Estimated triangle count exceeds the configured mobile budget.","settings.mobileTriangleBudget");
  // The megabyte budget becomes bytes in long arithmetic; for example, 64 becomes 67,108,864. Only
  // assets whose media type starts with "image/" are counted.
  if(project.Assets.Where(x=>x.MediaType.StartsWith("image/",StringComparison.OrdinalIgnoreCase)).Sum(x=>x.ByteLength)>project.Settings.MobileTextureBudgetMb*1024L*1024L)
   Add("Warning","MOBILE_TEXTURES","Image assets exceed the configured mobile texture budget.","settings.mobileTextureBudgetMb");
  // The target frame rate is inclusive between 30 and 120.
  if(project.Settings.AutoQualityTargetFps is < 30 or > 120)
   Add("Error","QUALITY_TARGET_FPS","Automatic quality target FPS must be between 30 and 120.","settings.autoQualityTargetFps");
  // Any one bloom value out of range raises one combined issue. Strength may be 0–5, while radius
  // and threshold are each limited to 0–1.
  if(project.Settings.BloomStrength is < 0 or > 5 || project.Settings.BloomRadius is < 0 or > 1 || project.Settings.BloomThreshold is < 0 or > 1)
   Add("Error","POST_BLOOM_VALUES","Bloom strength, radius or threshold is outside its supported range.","settings.postProcessing");
  if(project.Settings.Exposure is < 0.1 or > 5)Add("Error","POST_EXPOSURE","Post-processing exposure must be between 0.1 and 5.","settings.exposure");
  // Tone mapping names are matched case-sensitively against the five allowed values.
  if(project.Settings.ToneMapping is not ("none" or "linear" or "reinhard" or "cineon" or "aces"))
   Add("Error","POST_TONE_MAPPING","Tone mapping must be none, linear, reinhard, cineon or aces.","settings.toneMapping");
  // The canonical URL is optional. When set, it must parse as an absolute URI with the https
  // scheme, or a warning is added.
  if(!string.IsNullOrWhiteSpace(project.Seo.CanonicalUrl) && (!Uri.TryCreate(project.Seo.CanonicalUrl,UriKind.Absolute,out var canonical)||canonical.Scheme!=Uri.UriSchemeHttps))
   Add("Warning","SEO_CANONICAL","Canonical URL should be an absolute HTTPS URL.","seo.canonicalUrl");
  if(project.Pwa.Enabled && string.IsNullOrWhiteSpace(project.Pwa.IconAssetId))
   Add("Warning","PWA_ICON","PWA is enabled without an icon asset.","pwa.iconAssetId");
  // At most one warning is added here, however many scripts lack the Trusted flag.
  if(project.Scripts.Any(x=>!x.Trusted))Add("Warning","UNTRUSTED_SCRIPT","Project contains scripts that have not been marked trusted.","scripts");
  foreach(var script in project.Scripts)
  {
   // Backslashes are normalised first, so a path written with backslash separators also counts as
   // inside the generated directory. The prefix match ignores case.
   var generatedPath=script.RelativePath.Replace('\\','/').StartsWith("scripts/generated/",StringComparison.OrdinalIgnoreCase);
   // Generated scripts must stay inside scripts/generated, and user extensions must stay outside
   // it.
   if(script.Ownership==ScriptOwnership.Generated && !generatedPath)
    Add("Error","GENERATED_CODE_PATH","Generated script must remain under scripts/generated: "+script.Name,script.Id);
   if(script.Ownership==ScriptOwnership.UserExtension && generatedPath)
    Add("Error","EXTENSION_CODE_PATH","User extension cannot use the generated-code directory: "+script.Name,script.Id);
  }
  var dataSourceIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var source in project.DataSources)
  {
   // Data source IDs must be unique case-insensitively; this set also resolves binding references
   // below.
   if(!dataSourceIds.Add(source.Id))Add("Error","DUP_DATA_SOURCE","Duplicate data source ID "+source.Id+".",source.Id);
   if(source.Kind==DataSourceKind.StaticJson && !SafePaths.IsSafeRelative(source.StaticJsonRelativePath))
    Add("Error","DATA_PATH","Unsafe static JSON path: "+source.StaticJsonRelativePath,source.Id);
   // Every non-static source needs an endpoint. https is accepted on any host, while http is
   // accepted only for a loopback host.
   if(source.Kind!=DataSourceKind.StaticJson)
   {
    if(!Uri.TryCreate(source.Endpoint,UriKind.Absolute,out var uri) || (uri.Scheme!=Uri.UriSchemeHttps && !(uri.Scheme==Uri.UriSchemeHttp && uri.IsLoopback)))
     Add("Error","DATA_ENDPOINT",source.Name+" requires an HTTPS endpoint (HTTP is allowed only for local testing).",source.Id);
   }
   // The snapshot path is optional, but when one is given it must pass the same relative-path
   // check.
   if(!string.IsNullOrWhiteSpace(source.OfflineSnapshotRelativePath)&&!SafePaths.IsSafeRelative(source.OfflineSnapshotRelativePath))
    Add("Error","DATA_SNAPSHOT_PATH","Unsafe offline snapshot path: "+source.OfflineSnapshotRelativePath,source.Id);
   // The disk check runs only with a root, for static sources whose path already passed the safety
   // check.
   if(root!=null && source.Kind==DataSourceKind.StaticJson && SafePaths.IsSafeRelative(source.StaticJsonRelativePath) && !File.Exists(SafePaths.ResolveWithin(root,source.StaticJsonRelativePath)))
    Add("Error","DATA_FILE_MISSING","Static data file is missing: "+source.StaticJsonRelativePath,source.Id);
  }
  foreach(var binding in project.DataBindings)
  {
   if(!dataSourceIds.Contains(binding.DataSourceId))Add("Error","BROKEN_DATA_SOURCE","Binding "+binding.Name+" references a missing data source.",binding.Id);
   // The binding's world and entity IDs must match, exactly and case-sensitively, an entity inside
   // that same world.
   if(!project.Worlds.Any(w=>w.Id==binding.WorldId && w.Entities.Any(e=>e.Id==binding.EntityId)))Add("Error","BROKEN_DATA_ENTITY","Binding "+binding.Name+" references a missing world/entity.",binding.Id);
   if(binding.Mappings.Count==0)Add("Warning","EMPTY_DATA_BINDING","Binding "+binding.Name+" has no field mappings.",binding.Id);
   // The item limit, layout and column checks apply only in Repeat mode. Limits are inclusive:
   // 1–500 items and 1–50 columns.
   if(binding.Mode==DataBindingMode.Repeat && (binding.MaxItems<1 || binding.MaxItems>500))Add("Error","DATA_REPEAT_LIMIT","Binding "+binding.Name+" repeat limit must be from 1 to 500.",binding.Id);
   if(binding.Mode==DataBindingMode.Repeat && binding.Layout is not ("row" or "column" or "grid"))Add("Error","DATA_REPEAT_LAYOUT",$"Binding {binding.Name} uses unsupported repeat layout {binding.Layout}.",binding.Id);
   if(binding.Mode==DataBindingMode.Repeat && (binding.Columns<1||binding.Columns>50))Add("Error","DATA_REPEAT_COLUMNS","Binding "+binding.Name+" columns must be from 1 to 50.",binding.Id);
   // Adds one issue for each mapping that lacks a source or target path.
   foreach(var mapping in binding.Mappings.Where(x=>string.IsNullOrWhiteSpace(x.SourcePath)||string.IsNullOrWhiteSpace(x.TargetPath)))Add("Error","DATA_MAPPING","Binding "+binding.Name+" contains an incomplete field mapping.",binding.Id);
  }
  var questGraphIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var graph in project.QuestGraphs)
  {
   if(!questGraphIds.Add(graph.Id))Add("Error","QUEST_GRAPH_DUPLICATE","Duplicate quest graph ID "+graph.Id+".",graph.Id);
   if(string.IsNullOrWhiteSpace(graph.Name))Add("Error","QUEST_GRAPH_NAME","Quest graph name is required.",graph.Id);
   // Node IDs are unique within one graph, compared case-insensitively. The set also resolves the
   // start node, edge targets and reachability below.
   var nodeIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var node in graph.Nodes)
   {
    if(!nodeIds.Add(node.Id))Add("Error","QUEST_NODE_DUPLICATE",$"Quest {graph.Name} contains duplicate node ID {node.Id}.",graph.Id);
    if(string.IsNullOrWhiteSpace(node.Name))Add("Error","QUEST_NODE_NAME","Quest "+graph.Name+" contains a node without a name.",node.Id);
    // Graph positions must be finite and each coordinate's absolute value must not exceed 10000.
    if(!double.IsFinite(node.GraphX)||!double.IsFinite(node.GraphY)||Math.Abs(node.GraphX)>10000||Math.Abs(node.GraphY)>10000)
     Add("Error","QUEST_NODE_POSITION","Quest node "+node.Name+" has an invalid graph position.",node.Id);
    // World and entity references on a node are optional. When present, they must resolve against
    // the project-wide sets built in the world pass.
    if(!string.IsNullOrWhiteSpace(node.WorldId)&&!worldIds.Contains(node.WorldId))Add("Error","QUEST_NODE_WORLD","Quest node "+node.Name+" references a missing world.",node.Id);
    if(!string.IsNullOrWhiteSpace(node.EntityId)&&!entityIds.Contains(node.EntityId))Add("Error","QUEST_NODE_ENTITY","Quest node "+node.Name+" references a missing entity.",node.Id);
    // Quantities are checked only when the node kind matches and an item ID is set.
    if(node.Kind==QuestNodeKind.Objective && !string.IsNullOrWhiteSpace(node.RequiredItemId) && node.RequiredQuantity<1)
     Add("Error","QUEST_OBJECTIVE_QUANTITY","Quest objective "+node.Name+" requires a positive quantity.",node.Id);
    if(node.Kind==QuestNodeKind.Reward && !string.IsNullOrWhiteSpace(node.RewardItemId) && node.RewardQuantity<1)
     Add("Error","QUEST_REWARD_QUANTITY","Quest reward "+node.Name+" requires a positive quantity.",node.Id);
   }
   if(graph.Nodes.Count==0)Add("Error","QUEST_GRAPH_EMPTY","Quest "+graph.Name+" has no nodes.",graph.Id);
   else
   {
    // Edge and reachability checks run only for non-empty graphs.
    if(!nodeIds.Contains(graph.StartNodeId))Add("Error","QUEST_START_NODE","Quest "+graph.Name+" has no valid start node.",graph.Id);
    foreach(var node in graph.Nodes)foreach(var edge in node.Transitions)
    {
     if(!nodeIds.Contains(edge.TargetNodeId))Add("Error","QUEST_EDGE_TARGET","Quest transition from "+node.Name+" references a missing node.",edge.Id);
     if(edge.TargetNodeId==node.Id)Add("Warning","QUEST_SELF_EDGE","Quest node "+node.Name+" transitions to itself.",edge.Id);
     // HasItem and LacksItem conditions use ConditionKey as the item ID. A QuestState condition
     // needs both a key and one of the four state names.
     if((edge.Condition==QuestConditionKind.HasItem||edge.Condition==QuestConditionKind.LacksItem)&&string.IsNullOrWhiteSpace(edge.ConditionKey))
      Add("Error","QUEST_EDGE_ITEM","Conditional transition from "+node.Name+" requires an item ID.",edge.Id);
     if(edge.Condition==QuestConditionKind.QuestState&&(string.IsNullOrWhiteSpace(edge.ConditionKey)||edge.ConditionValue is not("available"or"active"or"complete"or"failed")))
      Add("Error","QUEST_EDGE_STATE","Quest-state transition from "+node.Name+" is incomplete.",edge.Id);
     // Every edge needs RequiredQuantity of at least 1, whatever its condition.
     if(edge.RequiredQuantity<1)Add("Error","QUEST_EDGE_QUANTITY","Quest transition from "+node.Name+" requires a positive quantity.",edge.Id);
    }
    if(nodeIds.Contains(graph.StartNodeId))
    {
     // Depth-first search from the start node. A node is marked when popped, so cycles end the
     // walk. Targets are filtered through nodeIds, so the First lookup always finds a node. For
     // example, with A→B and an isolated C, only C is warned about.
     var reachable=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
     var stack=new Stack<string>();stack.Push(graph.StartNodeId);
     while(stack.TryPop(out var current))
      if(reachable.Add(current))foreach(var node in graph.Nodes.First(x=>string.Equals(x.Id,current,StringComparison.OrdinalIgnoreCase)).Transitions.Select(x=>x.TargetNodeId).Where(nodeIds.Contains))stack.Push(node);
     foreach(var node in graph.Nodes.Where(x=>!reachable.Contains(x.Id)))
      Add("Warning","QUEST_NODE_UNREACHABLE","Quest node "+node.Name+" is unreachable from the start node.",node.Id);
    }
    // One warning is added when the graph has neither a Complete nor a Fail node.
    if(!graph.Nodes.Any(x=>x.Kind is QuestNodeKind.Complete or QuestNodeKind.Fail))Add("Warning","QUEST_NO_END","Quest "+graph.Name+" has no Complete or Fail node.",graph.Id);
   }
  }
  return issues;
 }
 /// <summary>
 /// Follows ParentId links upward from start, using a lookup that keeps the first entity for each
 /// ID and matches IDs case-sensitively. It returns true as soon as an ancestor is revisited, which
 /// also happens when the loop lies above start. It returns false when the chain reaches an entity
 /// with no parent or a parent ID not in the list.
 /// </summary>
 internal static bool HasParentCycle(EntityDocument start,IReadOnlyList<EntityDocument> entities)
 {
  var lookup=new Dictionary<string,EntityDocument>();
  foreach(var entity in entities)lookup.TryAdd(entity.Id,entity);
  var seen=new HashSet<string>();
  var current=start;
  while(!string.IsNullOrWhiteSpace(current.ParentId)&&lookup.TryGetValue(current.ParentId,out var parent))
  {
   if(!seen.Add(parent.Id))return true;
   current=parent;
  }
  return false;
 }
 /// <summary>
 /// Reads a property as text and parses it with invariant culture, so "2.5" gives 2.5 regardless of
 /// the machine's locale. A null lookup or unparseable text returns fallback; for example, mass
 /// "abc" gives 1.
 /// </summary>
 internal static double Number(SceneComponent component,string key,double fallback)
  => double.TryParse(component.Properties[key]?.ToString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var value)?value:fallback;
 /// <summary>
 /// Same parsing rule as the component overload, applied to a raw JSON object such as a globe
 /// layer, a record or a state.
 /// </summary>
 internal static double Number(JsonObject value,string key,double fallback)
  => double.TryParse(value[key]?.ToString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var parsed)?parsed:fallback;
}

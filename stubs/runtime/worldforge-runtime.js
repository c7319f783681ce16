// Stand-in for the WorldForge 3D web runtime. The real runtime is a WebGL renderer and is not rebuilt here:
// this script reads the exported project data and shows each world's name with its entities' names and
// their interaction prompts as plain HTML.
(async () => {
  const root = document.getElementById('worldforge-root');
  const loading = document.getElementById('worldforge-loading');
  const text = (tag, value) => { const node = document.createElement(tag); node.textContent = value; return node; };
  try {
    const response = await fetch(root.dataset.project);
    if (!response.ok) throw new Error('project data returned HTTP ' + response.status);
    const project = await response.json();
    for (const world of project.worlds || []) {
      const section = document.createElement('section');
      section.className = 'world';
      section.dataset.worldId = world.id;
      section.appendChild(text('h2', world.name));
      const list = document.createElement('ul');
      for (const entity of world.entities || []) {
        const item = text('li', entity.name);
        const prompts = (entity.components || []).map(c => (c.properties || {}).prompt).filter(p => typeof p === 'string' && p);
        if (prompts.length) item.appendChild(text('span', ' — ' + prompts.join(' · ')));
        list.appendChild(item);
      }
      section.appendChild(list);
      root.appendChild(section);
    }
    if (loading) loading.remove();
  } catch (error) {
    if (loading) loading.textContent = 'The world could not be loaded: ' + error.message;
  }
})();

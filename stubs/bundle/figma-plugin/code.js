// Stand-in for the ObraRa Agent Figma plugin: it tells the app's bridge which file and page are
// open (see ui.html) and turns down every job, where the real plugin runs the agents' code.
const PLUGIN_VERSION = 6;
figma.showUI(__html__, { width: 260, height: 80 });
const info = () => ({
  fileName: figma.root.name,
  page: figma.currentPage.name,
  pageId: figma.currentPage.id,
  selectionCount: figma.currentPage.selection.length,
  pluginVersion: PLUGIN_VERSION,
  kind: "agent",
});
figma.ui.postMessage(info());
figma.on("selectionchange", () => figma.ui.postMessage(info()));
figma.on("currentpagechange", () => figma.ui.postMessage(info()));

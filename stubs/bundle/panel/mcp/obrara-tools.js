// Stand-in for the ObraRa tools script: the MCP server over stdio that Claude Code and Codex start
// with node to drive After Effects. This placeholder offers no tools; it says so and ends.
console.error("ObraRa tools (stand-in): no tools here; the real script ships with the real panel.");
process.exit(1);

// Stand-in for the ObraRa Premiere Pro plugin (UXP): the real one checks in with the app's
// Premiere server and runs its tools. This placeholder only says what it is.
console.log("ObraRa Premiere plugin (stand-in)");

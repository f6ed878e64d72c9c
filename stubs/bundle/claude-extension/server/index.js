// Stand-in for the server inside the ObraRa Claude extension bundle: it offers no tools.
console.error("ObraRa Claude extension (stand-in): no tools here.");
process.exit(1);

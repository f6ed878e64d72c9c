// Stand-in for the ObraRa QE extension's host script: the real one enables the QE DOM for the plugin.
app.enableQE();

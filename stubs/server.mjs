// Stand-in for the desktop app's server script, which is not part of this source; the installer only ships it.

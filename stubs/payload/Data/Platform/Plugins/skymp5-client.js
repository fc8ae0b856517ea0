// Stand-in for the mod's client script, installed from payload/.

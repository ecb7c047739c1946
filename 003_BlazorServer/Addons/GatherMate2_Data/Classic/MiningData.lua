-- [uiMapId] = { [xxxxyyyy00] = nodeId }: Elwynn Forest copper (201) and tin (202)
GatherMateData2MineDB = {
	[1429] = {
		[3962831800] = 201,
		[4132794600] = 201,
		[6781547900] = 202,
	},
}

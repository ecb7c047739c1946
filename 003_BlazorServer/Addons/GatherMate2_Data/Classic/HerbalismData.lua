-- [uiMapId] = { [xxxxyyyy00] = nodeId }: Elwynn Forest peacebloom (401) and earthroot (403)
GatherMateData2HerbDB = {
	[1429] = {
		[4215655100] = 401,
		[3611742200] = 403,
	},
}

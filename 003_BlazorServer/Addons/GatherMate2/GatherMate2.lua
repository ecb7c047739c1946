-- GatherMate2 in its plainest form: the per-account node databases and the minimap pin
-- setting that TILT switches off (showMinimap, applied by the Config module's UpdateConfig).
GatherMate2MineDB = GatherMate2MineDB or {}
GatherMate2HerbDB = GatherMate2HerbDB or {}

local pins = {}
local config = {}
function config:UpdateConfig()
    for _, pin in pairs(pins) do
        if GatherMate2.db.profile.showMinimap then pin:Show() else pin:Hide() end
    end
end

GatherMate2 = { db = { profile = { showMinimap = true } }, pins = pins }
function GatherMate2:GetModule(name)
    if name == "Config" then return config end
end

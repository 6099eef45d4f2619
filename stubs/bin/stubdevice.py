# Shared helper of the command stand-ins in this folder (not a command itself).
# Loads the fake device description named by VELTETRA_STUB_DEVICE (default device.json,
# relative to the stubs folder) and the state that the stand-ins changed, kept next to it
# in <device file>.state.json.
import json
import os

STUBS = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
DEVICE = os.path.join(STUBS, os.environ.get("VELTETRA_STUB_DEVICE", "device.json"))
STATE = DEVICE + ".state.json"


def load_state():
    try:
        with open(STATE) as f:
            return json.load(f)
    except FileNotFoundError:
        return {"interfaces": {}, "units": {}, "radio": "on"}


def save_state(state):
    with open(STATE, "w") as f:
        json.dump(state, f, indent=1)


def load():
    """The device as it is now: the description with the stand-ins' changes applied."""
    with open(DEVICE) as f:
        dev = json.load(f)
    state = load_state()
    wifi, eth = dev.get("wifi"), dev.get("ethernet")
    dev["units"] = {**dev.get("units", {}), **state["units"]}
    dev["radio"] = state["radio"]
    dev["links"] = {}
    if eth:
        eth.update(type="ethernet", kind="ethernet", up=eth.get("up", False))
        dev["links"][eth["interface"]] = eth
    if wifi:
        on = state["radio"] == "on" and wifi.get("connected")
        wifi.update(type="managed", kind="wifi", up=bool(on), connected=wifi.get("connected") if on else "")
        dev["links"][wifi["interface"]] = wifi
        for name, extra in state["interfaces"].items():
            dev["links"][name] = {**extra, "interface": name, "kind": "wifi", "up": False}
    return dev


def unit_name(name):
    return name if "." in name else name + ".service"


def reachable(dev, host):
    """ping's answer: local addresses, gateways of connected links, anything else only with internet."""
    up = [l for l in dev["links"].values() if l["up"]]
    if host.startswith("127.") or any(host in (l.get("gateway"), l.get("address", "").split("/")[0]) for l in up):
        return True
    return bool(up) and dev.get("internet", False)

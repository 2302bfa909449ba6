"""Stand-in for the face-tracking companion (vision_server.py), which owns a camera and a
MediaPipe face-landmark model that can't be had here. It speaks the companion's protocol as
TelveTor.Windows.Vision.FaceTrackingClient reads it, but its "camera" is a file of poses.

Started as the client starts the companion (Python 3, standard library only):
    python3 vision_server.py --camera N --port P --parent-pid PID [--model FILE]
It sends UDP datagrams of one JSON object each to 127.0.0.1:P: {"status": "started"}, then
frames {"face", "yaw", "pitch", "roll", "fps", "t", "b"} at about 30 per second, with t a
monotonic clock in ms. It takes plain-text commands on 127.0.0.1:P+1: "quit", "preview on",
"preview off" (there is no preview window: the state is printed). It ends on "quit" or when
PID is gone. When the pose file can't be read it sends {"error": "Can't open camera N: ..."}
and exits, as the companion does for a busy camera.

Camera N: the companion opens cv2.VideoCapture(N, cv2.CAP_DSHOW), DirectShow's order, which
is the order CameraList lists. The stand-in plays the same pose file for any N.

The pose file is TELVETOR_VISION_POSES if set, else poses.txt beside this script. One pose a
line, played in order, the last one held until quit; blank lines and # comments are skipped:
    HOLD_MS YAW PITCH ROLL [BLENDSHAPE=VALUE ...]     a face: degrees, blendshapes 0..1
    HOLD_MS none                                      no face in view
Left and up are negative yaw and pitch; blendshapes use MediaPipe's names (jawOpen, ...).
"""
import argparse, json, os, select, socket, sys, time


def load_poses(path):
    poses = []
    with open(path, encoding="utf-8") as f:
        for line in f:
            words = line.split("#", 1)[0].split()
            if not words:
                continue
            if words[1:] == ["none"]:
                poses.append((float(words[0]), None))
                continue
            yaw, pitch, roll = map(float, words[1:4])
            blend = {k: float(v) for k, v in (w.split("=", 1) for w in words[4:])}
            poses.append((float(words[0]), (yaw, pitch, roll, blend)))
    if not poses:
        raise ValueError("no poses in " + path)
    return poses


def parent_alive(pid):
    if os.name == "nt":   # os.kill(pid, 0) would end the process on Windows
        import ctypes
        kernel = ctypes.windll.kernel32
        handle = kernel.OpenProcess(0x1000, False, pid)   # PROCESS_QUERY_LIMITED_INFORMATION
        if not handle:
            return False
        code = ctypes.c_ulong()
        kernel.GetExitCodeProcess(handle, ctypes.byref(code))
        kernel.CloseHandle(handle)
        return code.value == 259   # STILL_ACTIVE
    try:
        os.kill(pid, 0)
    except ProcessLookupError:
        return False
    except PermissionError:
        pass
    return True


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--camera", type=int, default=0)
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--parent-pid", type=int)
    ap.add_argument("--model")
    args = ap.parse_args()

    out = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)

    def send(message):
        try:
            out.sendto(json.dumps(message).encode("utf-8"), ("127.0.0.1", args.port))
        except OSError:
            pass   # nobody listening yet, or any more

    path = os.environ.get("TELVETOR_VISION_POSES") or os.path.join(os.path.dirname(os.path.abspath(__file__)), "poses.txt")
    try:
        poses = load_poses(path)
    except OSError as e:
        send({"error": f"Can't open camera {args.camera}: {e.strerror} ({path})"})
        return 1

    control = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    control.bind(("127.0.0.1", args.port + 1))
    print(f"camera {args.camera}: playing {path}", flush=True)
    send({"status": "started"})

    start = next_frame = next_check = time.monotonic()
    sent = 0
    while True:
        ready, _, _ = select.select([control], [], [], max(0.0, next_frame - time.monotonic()))
        if ready:
            command = control.recv(256).decode("utf-8", "replace").strip()
            if command == "quit":
                print("quit: closing the camera", flush=True)
                return 0
            if command in ("preview on", "preview off"):
                print(command + " (the stand-in has no preview window)", flush=True)
            continue
        now = time.monotonic()
        if args.parent_pid and now >= next_check:
            if not parent_alive(args.parent_pid):
                print("parent gone", flush=True)
                return 0
            next_check = now + 1
        next_frame = max(next_frame + 1 / 30, now)

        elapsed, pose = (now - start) * 1000, poses[-1][1]
        for hold, p in poses:
            if elapsed < hold:
                pose = p
                break
            elapsed -= hold
        sent += 1
        frame = {"face": pose is not None, "fps": round(sent / (now - start + 1 / 30), 1), "t": int(now * 1000)}
        if pose is not None:
            yaw, pitch, roll, blend = pose
            frame.update(yaw=yaw, pitch=pitch, roll=roll, b=blend)
        send(frame)


if __name__ == "__main__":
    sys.exit(main())

// The launcher page. It calls the form by navigating to ralmenex://<verb> after staging the
// payload that the form takes with ralmenexTakePayload(); the form answers through
// drarimexReceive(verb, payload). ES5 only: the Windows WebBrowser control runs it.
var pending = "";
var state = {};

function ralmenexTakePayload() {
    var payload = pending;
    pending = "";
    return payload;
}

function call(verb, payload) {
    pending = payload || "";
    window.location.href = "ralmenex://" + verb;
}

function $(id) { return document.getElementById(id); }

function clear(node) { while (node.firstChild) node.removeChild(node.firstChild); }

function add(parent, tag, text) {
    var node = document.createElement(tag);
    if (text !== undefined) node.textContent = text;
    parent.appendChild(node);
    return node;
}

function option(select, value, text) {
    var node = add(select, "option", text);
    node.value = value;
}

// The settings as key=value lines, the form's LauncherSettings.Encode text.
function encode(join, relay) {
    var mods = [], boxes = $("mods").getElementsByTagName("input");
    for (var i = 0; i < boxes.length; i++) if (boxes[i].checked) mods.push(boxes[i].value);
    return "theme=" + ($("light").checked ? "light" : "dark") +
        "\ngame=" + (state.game || "") +
        "\nmaster=" + $("master").value +
        "\ndata=" + $("data").value +
        "\npack=" + $("pack").value +
        "\nmods=" + mods.join("\t") +
        "\nwarp=" + ($("warp").value || "0") +
        "\njoin=" + (join || "") +
        "\nrelay=" + (relay || "") + "\n";
}

// Reads key=value lines into state.
function read(text) {
    var lines = text.split("\n"), split;
    for (var i = 0; i < lines.length; i++) {
        split = lines[i].indexOf("=");
        if (split > 0) state[lines[i].substring(0, split)] = lines[i].substring(split + 1);
    }
}

function showState() {
    $("master").value = state.master || "";
    $("warp").value = state.warp || "0";
    $("data").value = state.data || "";
    $("pack").value = state.pack || "";
    var chosen = "\t" + (state.mods || "") + "\t", boxes = $("mods").getElementsByTagName("input");
    for (var i = 0; i < boxes.length; i++) boxes[i].checked = chosen.indexOf("\t" + boxes[i].value + "\t") >= 0;
}

function showGame(payload) {
    var f = payload.split("\n"), i, parts;
    $("game-exe").textContent = f[0];
    $("game-data").textContent = f[1] || "";
    clear($("pack"));
    option($("pack"), "", "(основные карты)");
    var packs = f[2] ? f[2].split("\t") : [];
    for (i = 0; i < packs.length; i++) option($("pack"), packs[i], packs[i]);
    $("levels").textContent = "из " + (f[3] || "0");
    $("warp").max = f[3] || "0";
    clear($("mods"));
    var mods = f[4] ? f[4].split("\t") : [];
    for (i = 0; i < mods.length; i++) {
        parts = mods[i].split("=");
        var label = add($("mods"), "label");
        var box = add(label, "input");
        box.type = "checkbox";
        box.value = parts[0];
        add(label, "span", " " + parts[0] + " (" + parts[1] + ")");
    }
    clear($("data"));
    option($("data"), "", "по умолчанию");
    var sets = f[5] ? f[5].split("\t") : [];
    for (i = 0; i < sets.length; i++) {
        parts = sets[i].split("=");
        option($("data"), parts[0], parts[1]);
    }
    showState();
}

function showServers(payload) {
    var list = $("server-list"), rows = payload ? payload.split("\n") : [];
    clear(list);
    for (var i = 0; i < rows.length; i++) {
        var f = rows[i].split("\t");
        var tr = add(list, "tr");
        add(tr, "td", f[0]);
        add(tr, "td", f[1]);
        add(tr, "td", f[3]);
        add(tr, "td", f[4] + ":" + f[5] + (f[6] === "1" ? " (relay)" : ""));
        var data = add(tr, "td", f[8] + (f[9] ? ": " + f[9] : ""));
        if (f[8] === "missing") data.className = "missing";
        var join = add(add(tr, "td"), "button", "Войти");
        join.onclick = (function (address, id, relay) {
            return function () { call("launch", encode(address, relay ? id : "")); };
        })(f[4] + ":" + f[5], f[7], f[6] === "1");
    }
}

function showProtos(payload) {
    var list = $("proto-list"), rows = payload ? payload.split("\n") : [];
    clear(list);
    for (var i = 0; i < rows.length; i++) {
        var f = rows[i].split("\t");
        var tr = add(list, "tr");
        add(tr, "td", f[1]);
        add(tr, "td", f[3]);
        var cell = add(tr, "td");
        if (f[4] === "1") {
            add(cell, "button", "Запустить").onclick = (function (id) {
                return function () { call("proto", id); };
            })(f[0]);
        } else add(cell, "code", f[5]);
    }
}

function drarimexReceive(verb, payload) {
    var split;
    switch (verb) {
        case "status":
            split = payload.lastIndexOf("\n");
            $("status").textContent = payload.substring(0, split);
            $("status").className = payload.substring(split + 1) === "1" ? "error" : "";
            break;
        case "state":
            state = {};
            read(payload);
            showState();
            break;
        case "game": showGame(payload); break;
        case "preview": $("preview-out").textContent = payload; break;
        case "servers": showServers(payload); break;
        case "protos": showProtos(payload); break;
        case "running": $("launch").disabled = payload === "1"; break;
        case "hasLog": $("openlog").disabled = payload !== "1"; break;
        case "storage": $("storage").textContent = payload; break;
        case "theme":
            $("light").checked = payload === "light";
            document.body.className = payload === "light" ? "light" : "";
            break;
        case "fatal":
            $("fatal").textContent = payload;
            $("fatal").style.display = "block";
            break;
    }
}

function selectTab(name) {
    var tabs = document.getElementsByTagName("nav")[0].getElementsByTagName("button");
    if (!$(name)) name = "play";
    for (var i = 0; i < tabs.length; i++) {
        var tab = tabs[i].getAttribute("data-tab");
        tabs[i].className = tab === name ? "active" : "";
        $(tab).className = tab === name ? "active" : "";
        tabs[i].onclick = (function (t) { return function () { selectTab(t); }; })(tab);
    }
}

window.onload = function () {
    selectTab(window.location.hash.substring(1));
    $("browse").onclick = function () { call("browse"); };
    $("preview").onclick = function () { call("preview", encode()); };
    $("launch").onclick = function () { call("launch", encode()); };
    // What the user sets stays in state, so that showState after a reply from the form keeps it.
    $("play").oninput = $("play").onchange = $("master").oninput = function () { read(encode()); };
    $("pack").onchange = function () { state.pack = $("pack").value; call("pack", state.pack); };
    $("mastersave").onclick = function () { call("mastersave", $("master").value); };
    $("masterrefresh").onclick = function () { call("masterrefresh", $("master").value); };
    $("openlog").onclick = function () { call("openlog"); };
    $("light").onclick = function () {
        drarimexReceive("theme", $("light").checked ? "light" : "dark");
        call("themesave", $("light").checked ? "light" : "dark");
    };
    call("ready");
};

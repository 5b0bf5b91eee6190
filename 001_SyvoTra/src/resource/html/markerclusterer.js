// The places page's map: each album is a marker on a plain latitude/longitude plane (no map
// tiles), with its photo count. Markers that would overlap are shown as one with the sum of
// their counts; clicking it zooms in there, clicking a single marker opens its album. The wheel
// zooms, dragging moves the view.
var MarkerClusterer = (function () {
    var SIZE = 52;

    function toPixel(lat, lng, zoom) {
        var scale = 256 * Math.pow(2, zoom) / 360;
        return { x: (lng + 180) * scale, y: (90 - lat) * scale };
    }

    function show(map, places, center, open) {
        var zoom = 2;
        var view = { lat: center.lat, lng: center.lng };

        function draw() {
            map.innerHTML = '';
            var c = toPixel(view.lat, view.lng, zoom);
            var left = c.x - map.clientWidth / 2, top = c.y - map.clientHeight / 2;
            var groups = [];
            places.forEach(function (place) {
                var p = toPixel(place.lat, place.lng, zoom), x = p.x - left, y = p.y - top, group = null;
                groups.forEach(function (g) {
                    if (!group && Math.abs(g.x - x) < SIZE && Math.abs(g.y - y) < SIZE) group = g;
                });
                if (group) {
                    group.places.push(place);
                    group.count += place.count;
                } else {
                    groups.push({ x: x, y: y, places: [place], count: place.count });
                }
            });
            groups.forEach(function (g) {
                var marker = document.createElement('div');
                marker.className = 'marker';
                marker.style.left = g.x + 'px';
                marker.style.top = g.y + 'px';
                marker.innerHTML = '<span>' + g.count + '</span>';
                marker.onmousedown = function (e) { e.stopPropagation(); };
                marker.onclick = function () {
                    if (g.places.length == 1) {
                        open(g.places[0]);
                        return;
                    }
                    view = { lat: g.places[0].lat, lng: g.places[0].lng };
                    zoom += 2;
                    draw();
                };
                map.appendChild(marker);
            });
        }

        map.onwheel = function (e) {
            zoom = Math.max(0, Math.min(20, zoom + (e.deltaY < 0 ? 1 : -1)));
            draw();
        };
        map.onmousedown = function (e) {
            var startX = e.clientX, startY = e.clientY, start = { lat: view.lat, lng: view.lng };
            var scale = 256 * Math.pow(2, zoom) / 360;
            document.onmousemove = function (m) {
                view = { lat: start.lat + (m.clientY - startY) / scale, lng: start.lng - (m.clientX - startX) / scale };
                draw();
            };
            document.onmouseup = function () {
                document.onmousemove = null;
                document.onmouseup = null;
            };
        };
        window.onresize = draw;
        draw();
    }

    return { show: show };
})();

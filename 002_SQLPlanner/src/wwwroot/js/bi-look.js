// BI Studio: looks and palettes (kept in a report's ReportSettingsJson), and the drawing of one
// widget from its run result - shared by the designer and the viewer. Also the small helpers
// (escaping, JSON, dialogs) the other bi-*.js files use.
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';

    BI.esc = function (s) {
        return (s == null ? '' : String(s)).replace(/&/g, '&amp;').replace(/</g, '&lt;')
            .replace(/>/g, '&gt;').replace(/"/g, '&quot;');
    };
    BI.json = function (s, fallback) {
        if (s && typeof s === 'object') return s;
        try { return s ? JSON.parse(s) : (fallback === undefined ? {} : fallback); }
        catch (e) { return fallback === undefined ? {} : fallback; }
    };
    BI.options = function (list, selected) {
        return list.map(function (o) {
            var v = Array.isArray(o) ? o[0] : o, t = Array.isArray(o) ? o[1] : o;
            return '<option value="' + BI.esc(v) + '"' + (String(v) === String(selected) ? ' selected' : '') + '>' + BI.esc(t) + '</option>';
        }).join('');
    };

    // A Bootstrap modal with the given body; buttons [{text, cls, click($m)}]. $m.close() hides it.
    BI.dialog = function (title, html, buttons, size) {
        var $m = $('<div class="modal fade" tabindex="-1"><div class="modal-dialog modal-dialog-scrollable ' + (size || 'modal-lg') +
            '"><div class="modal-content"><div class="modal-header"><h5 class="modal-title"></h5>' +
            '<button type="button" class="btn-close" data-bs-dismiss="modal"></button></div>' +
            '<div class="modal-body"></div><div class="modal-footer"></div></div></div></div>').appendTo('body');
        $m.find('.modal-title').text(title);
        $m.find('.modal-body').html(html);
        (buttons || []).forEach(function (b) {
            $('<button type="button" class="btn btn-sm"></button>').addClass(b.cls || 'btn-primary').text(b.text)
                .on('click', function () { b.click($m); }).appendTo($m.find('.modal-footer'));
        });
        $m.find('.modal-footer').append('<button type="button" class="btn btn-sm btn-outline-secondary" data-bs-dismiss="modal">Close</button>');
        var modal = new bootstrap.Modal($m[0]);
        $m.on('hidden.bs.modal', function () { $m.remove(); });
        $m.close = function () { modal.hide(); };
        modal.show();
        return $m;
    };

    BI.palettes = {
        default: ['#1B6CA8', '#F28E2B', '#59A14F', '#E15759', '#76B7B2', '#EDC948', '#B07AA1', '#FF9DA7', '#9C755F', '#BAB0AC'],
        ocean: ['#03045E', '#0077B6', '#00B4D8', '#90E0EF', '#023E8A', '#0096C7', '#48CAE4', '#ADE8F4'],
        sunset: ['#F94144', '#F3722C', '#F8961E', '#F9C74F', '#E76F51', '#D62828', '#F9844A', '#FCBF49'],
        forest: ['#2D6A4F', '#40916C', '#52B788', '#74C69D', '#1B4332', '#95D5B2', '#081C15', '#B7E4C7'],
        vivid: ['#FF006E', '#8338EC', '#3A86FF', '#FB5607', '#FFBE0B', '#06D6A0', '#EF476F', '#118AB2'],
        mono: ['#212529', '#495057', '#6C757D', '#ADB5BD', '#343A40', '#868E96', '#CED4DA', '#DEE2E6']
    };
    BI.looks = ['modern', 'executive', 'midnight', 'ops', 'print', 'classic'];

    // Puts the report's look on its container (css/bi-look.css).
    BI.applyLook = function ($el, settings) {
        BI.looks.forEach(function (l) { $el.removeClass('bis-look-' + l); });
        $el.addClass('bis-look-' + (settings.look || 'modern'));
    };

    function isNum(v) { return v !== null && v !== '' && typeof v !== 'boolean' && !isNaN(Number(v)); }
    function fmt(v) { return isNum(v) ? Number(v).toLocaleString(undefined, { maximumFractionDigits: 2 }) : BI.esc(v); }

    BI.aggregate = function (list, agg) {
        var n = list.filter(isNum).map(Number);
        switch (agg) {
            case 'count': return list.length;
            case 'countDistinct': return new Set(list.map(String)).size;
            case 'avg': return n.length ? n.reduce(function (a, b) { return a + b; }, 0) / n.length : 0;
            case 'min': return n.length ? Math.min.apply(null, n) : 0;
            case 'max': return n.length ? Math.max.apply(null, n) : 0;
            default: return n.reduce(function (a, b) { return a + b; }, 0);
        }
    };

    // Labels and one series per value column; rows grouped by label when an aggregation is set.
    BI.shape = function (res, cfg) {
        var cols = res.Columns || [], rows = res.Rows || [];
        // Without a chosen label column: the first text column, else the first of several columns, else none.
        var li = cols.indexOf(cfg.labelCol);
        if (li < 0) li = cols.findIndex(function (c, i) { return !rows.some(function (r) { return isNum(r[i]); }); });
        if (li < 0 && cols.length > 1) li = 0;
        var vcols = (cfg.valueCols && cfg.valueCols.length) ? cfg.valueCols
            : cols.filter(function (c, i) { return i !== li && rows.some(function (r) { return isNum(r[i]); }); });
        var vi = vcols.map(function (c) { return cols.indexOf(c); }).filter(function (i) { return i >= 0; });
        var labels = [], data = vi.map(function () { return []; }), at = {};
        rows.forEach(function (r) {
            var key = li < 0 || r[li] == null ? '' : String(r[li]);
            if (cfg.agg) {
                if (!(key in at)) { at[key] = labels.length; labels.push(key); data.forEach(function (d) { d.push([]); }); }
                vi.forEach(function (v, k) { data[k][at[key]].push(r[v]); });
            } else {
                labels.push(key);
                vi.forEach(function (v, k) { data[k].push(Number(r[v])); });
            }
        });
        if (cfg.agg) data = data.map(function (d) { return d.map(function (l) { return BI.aggregate(l, cfg.agg); }); });
        return { labels: labels, labelCol: cols[li], series: vi.map(function (v, k) { return { name: cols[v], data: data[k] }; }) };
    };

    function rowValues(res, i) {
        var o = {};
        (res.Columns || []).forEach(function (c, k) { o[c] = res.Rows[i][k]; });
        return o;
    }

    function table($el, res, onPoint) {
        var cols = res.Columns || [];
        var h = '<div class="bis-scroll"><table class="table table-sm table-striped table-hover bis-table"><thead><tr>' +
            cols.map(function (c) { return '<th>' + BI.esc(c) + '</th>'; }).join('') + '</tr></thead><tbody>' +
            (res.Rows || []).map(function (r, i) {
                return '<tr data-i="' + i + '">' + r.map(function (v) { return '<td' + (isNum(v) ? ' class="text-end"' : '') + '>' + fmt(v) + '</td>'; }).join('') + '</tr>';
            }).join('') + '</tbody></table></div>' +
            (res.Truncated ? '<div class="small text-muted">First ' + res.RowCap + ' rows.</div>' : '');
        $el.html(h);
        if (onPoint) $el.find('tbody td').css('cursor', 'pointer').on('click', function () {
            var i = +$(this).parent().data('i');
            onPoint({ label: String(res.Rows[i][0]), column: cols[$(this).index()], values: rowValues(res, i) });
        });
    }

    function pivot($el, res, cfg, heat, colors) {
        var cols = res.Columns || [], li = Math.max(0, cols.indexOf(cfg.labelCol));
        var si = cols.indexOf(cfg.seriesCol); if (si < 0) si = li === 1 ? 0 : 1;
        var vi = cols.indexOf((cfg.valueCols || [])[0]); if (vi < 0) vi = cols.length - 1;
        var rk = [], ck = [], cells = {};
        (res.Rows || []).forEach(function (r) {
            var a = String(r[li]), b = String(r[si]);
            if (rk.indexOf(a) < 0) rk.push(a);
            if (ck.indexOf(b) < 0) ck.push(b);
            (cells[a + '\u0001' + b] = cells[a + '\u0001' + b] || []).push(r[vi]);
        });
        var val = {}, max = 0;
        Object.keys(cells).forEach(function (k) { val[k] = BI.aggregate(cells[k], cfg.agg || 'sum'); max = Math.max(max, Math.abs(val[k])); });
        var h = '<div class="bis-scroll"><table class="table table-sm table-bordered bis-table"><thead><tr><th>' + BI.esc(cols[li]) + ' \\ ' + BI.esc(cols[si]) + '</th>' +
            ck.map(function (c) { return '<th>' + BI.esc(c) + '</th>'; }).join('') + '</tr></thead><tbody>';
        rk.forEach(function (a) {
            h += '<tr><th>' + BI.esc(a) + '</th>' + ck.map(function (b) {
                var v = val[a + '\u0001' + b], bg = '';
                if (heat && v != null && max) bg = ' style="background:' + colors[0] + ('0' + Math.round(40 + 215 * Math.abs(v) / max).toString(16)).slice(-2) + '"';
                return '<td class="text-end"' + bg + '>' + (v == null ? '' : fmt(v)) + '</td>';
            }).join('') + '</tr>';
        });
        $el.html(h + '</tbody></table></div>');
    }

    function kpi($el, sh, cfg) {
        var s = sh.series[0] || { name: '', data: [] }, d = s.data;
        var latest = cfg.kpiMode === 'latest';
        var v = latest ? d[d.length - 1] : d.reduce(function (a, b) { return a + (Number(b) || 0); }, 0);
        var h = '<div class="bis-kpi"><div class="bis-kpi-value">' + fmt(v == null ? 0 : v) + '</div><div class="bis-kpi-label">' + BI.esc(s.name) + '</div>';
        if (latest && d.length > 1) {
            var delta = d[d.length - 1] - d[d.length - 2], good = (delta >= 0) === (cfg.kpiBetter !== 'lower');
            h += '<div class="bis-kpi-delta ' + (good ? 'text-success' : 'text-danger') + '">' + (delta >= 0 ? '&#9650; ' : '&#9660; ') + fmt(Math.abs(delta)) + '</div>';
        }
        $el.html(h + '</div>');
    }

    // Draws widget w (WidgetType, ChartConfigJson) from result res into $el.
    // opts: palette, onPoint({label, column, values}), notes [{Label, Text}]. Returns the chart's point labels (for notes).
    BI.render = function ($el, w, res, opts) {
        opts = opts || {};
        var cfg = BI.json(w.ChartConfigJson), type = w.WidgetType || 'table';
        var colors = BI.palettes[opts.palette] || BI.palettes['default'];
        $el.empty();
        if (type === 'text') { $el.html('<div class="bis-text">' + BI.esc(cfg.text).replace(/\n/g, '<br>') + '</div>'); return []; }
        if (type === 'image') {
            $('<img class="bis-image" alt="">').attr('src', cfg.imageUrl || '')
                .css({ objectFit: cfg.imageFit || 'contain', objectPosition: cfg.imagePos || 'center' }).appendTo($el);
            return [];
        }
        if (type === 'separator') { $el.html('<hr class="bis-sep">'); return []; }
        if (!res) return [];
        if (res.ErrorMessage) { $el.html('<div class="text-danger small">' + BI.esc(res.ErrorMessage) + '</div>'); return []; }
        if (BI.expr) res = BI.expr.apply(res, cfg.calcs);
        if (type === 'table') { table($el, res, opts.onPoint); return []; }
        if (type === 'matrix' || type === 'heatmap') { pivot($el, res, cfg, type === 'heatmap', colors); return []; }
        var sh = BI.shape(res, cfg);
        if (type === 'kpi') { kpi($el, sh, cfg); return []; }

        var single = ['pie', 'doughnut', 'polarArea', 'gauge', 'funnel'].indexOf(type) >= 0;
        var series = single ? sh.series.slice(0, 1) : sh.series, labels = sh.labels.slice();
        if (type === 'funnel' && series[0]) {
            var order = labels.map(function (l, i) { return i; }).sort(function (a, b) { return series[0].data[b] - series[0].data[a]; });
            labels = order.map(function (i) { return sh.labels[i]; });
            series = [{ name: series[0].name, data: order.map(function (i) { return series[0].data[i]; }) }];
        }
        var datasets = series.map(function (s, k) {
            var c = colors[k % colors.length];
            return {
                label: s.name,
                data: type === 'scatter' ? s.data.map(function (y, i) { return { x: Number(labels[i]), y: y }; }) : s.data,
                backgroundColor: single ? labels.map(function (l, i) { return colors[i % colors.length]; }) : (type === 'line' ? c + '33' : c + (type === 'area' || type === 'radar' ? '66' : '')),
                borderColor: single ? '#fff' : c,
                fill: type === 'area' || type === 'radar',
                type: type === 'combo' && k > 0 ? 'line' : undefined
            };
        });
        if (type === 'gauge') {
            var v = series[0] ? series[0].data.reduce(function (a, b) { return a + (Number(b) || 0); }, 0) : 0, max = Number(cfg.max) || 100;
            labels = [series[0] ? series[0].name : '', ''];
            datasets = [{ data: [v, Math.max(0, max - v)], backgroundColor: [colors[0], '#e9ecef'] }];
            $el.append('<div class="bis-gauge-value">' + fmt(v) + ' / ' + fmt(max) + '</div>');
        }
        var $box = $('<div class="bis-chart"><canvas></canvas></div>').prependTo($el);
        var notes = opts.notes || [];
        var chart = new Chart($box.find('canvas')[0].getContext('2d'), {
            type: { area: 'line', combo: 'bar', funnel: 'horizontalBar', gauge: 'doughnut' }[type] || type,
            data: { labels: labels, datasets: datasets },
            options: {
                responsive: true, maintainAspectRatio: false, animation: { duration: 0 },
                legend: { display: !single || type === 'pie' || type === 'doughnut' || type === 'polarArea', position: 'bottom' },
                scales: ['bar', 'line', 'area', 'combo', 'funnel'].indexOf(type) < 0 ? undefined : type === 'funnel'
                    ? { xAxes: [{ ticks: { beginAtZero: true } }] } : { yAxes: [{ ticks: { beginAtZero: true } }] },
                circumference: type === 'gauge' ? Math.PI : 2 * Math.PI, rotation: type === 'gauge' ? -Math.PI : -Math.PI / 2,
                tooltips: {
                    callbacks: {
                        footer: function (items) {
                            var l = items.length ? labels[items[0].index] : null;
                            return notes.filter(function (n) { return n.Label === l; }).map(function (n) { return 'Note: ' + n.Text; });
                        }
                    }
                },
                onClick: function (e, els) {
                    if (!opts.onPoint || !els.length || type === 'gauge') return;
                    var i = els[0]._index, vals = {};
                    if (cfg.agg || type === 'funnel') vals[sh.labelCol] = labels[i];
                    else vals = rowValues(res, i);
                    opts.onPoint({ label: labels[i], values: vals });
                }
            }
        });
        $el.data('chart', chart);
        return type === 'gauge' ? [] : labels;
    };
})(window.BI, jQuery);

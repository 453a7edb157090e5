// BI Studio designer (Bi/Builder). The page holds only #biBuilder (data-dashboard-id: 0 for a new
// report, data-smart: 1 to open Smart Create, data-api: the /Bi/Api address); this script builds the
// designer in it: the report (open, new, save, duplicate, delete, export/import, package), its widgets
// on a gridstack canvas with their query, preview and chart settings, its parameters, share links and
// the connections. The other bi-*.js files hold the dialogs and parts their names say.
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    var TYPES = ['bar', 'line', 'area', 'scatter', 'pie', 'doughnut', 'radar', 'polarArea', 'table', 'matrix', 'heatmap', 'combo', 'gauge', 'funnel', 'kpi', 'text', 'image', 'separator'];
    var TECHS = ['SQLServer', 'MySQL', 'MariaDB', 'Percona', 'AuroraMySQL', 'PostgreSQL', 'AuroraPostgreSQL', 'Redshift', 'Oracle'];
    var NO_QUERY = ['text', 'image', 'separator'];
    var $root, apiUrl, base, grid, me = {};
    var dash = {}, widgets = [], deleted = [], conns = [], folders = [], datasets = [], reports = [], notes = [], settings = {};
    var seq = 0;

    BI.api = function (action, body) {
        return $.ajax({
            url: apiUrl, method: 'POST', contentType: 'application/json',
            headers: { 'X-Ajax-Action': action }, data: JSON.stringify(body || {})
        }).fail(function (x) { alert((x.responseJSON && x.responseJSON.error) || ('The request ' + action + ' failed (' + x.status + ').')); });
    };
    function url(action) { return base + action; }
    function cfgOf(w) { return BI.json(w.ChartConfigJson); }
    function connOptions(selected, blank) {
        return BI.options([['0', blank || '(report default)']].concat(conns.map(function (c) { return [c.ConnectionId, c.Name]; })), selected || 0);
    }

    $(function () {
        $root = $('#biBuilder');
        if (!$root.length) return;
        apiUrl = $root.data('api');
        base = apiUrl.replace(/Api$/, '');
        dash.DashboardId = +$root.data('dashboardId') || 0;
        build();
        $.when(BI.api('bi.whoami'), loadLists()).done(function (who) {
            me = who[0] || {};
            $root.find('.d-admin').toggle(!!me.isSuperAdmin);
            if (dash.DashboardId) load(dash.DashboardId); else fresh();
            if (+$root.data('smart') === 1) smart();
        });
    });

    function loadLists() {
        return $.when(BI.api('bi.connections.list'), BI.folders.list(), BI.api('bi.dataset.list'), BI.api('bi.dashboard.list')).done(function (c, f, d, r) {
            conns = c[0] || []; folders = f[0] || []; datasets = d[0] || []; reports = r[0] || [];
            $root.find('.d-conn').html(connOptions(dash.ConnectionId, '(none)'));
            $root.find('.d-folder').html(BI.options(folders.map(function (x) { return [x.FolderId, x.Name]; }), dash.FolderId || homeId()));
        });
    }
    function homeId() { return (folders.filter(function (f) { return f.IsHome; })[0] || {}).FolderId || 0; }

    function build() {
        function btn(cls, icon, text, title) {
            return '<button type="button" class="btn btn-outline-secondary ' + cls + '" title="' + (title || text) + '"><span class="bi bi-' + icon + '"></span> ' + text + '</button>';
        }
        $root.html(
            '<div class="d-flex flex-wrap gap-2 align-items-center mb-2">' +
            '<input class="form-control form-control-sm d-title" style="width:240px" placeholder="Report title">' +
            '<div class="btn-group btn-group-sm">' + btn('d-new', 'file-earmark-plus', 'New') + btn('d-open', 'folder2-open', 'Open') +
            '<button type="button" class="btn btn-primary d-save"><span class="bi bi-save"></span> Save</button>' + btn('d-dup', 'copy', 'Duplicate') + btn('d-del', 'trash', 'Delete') + '</div>' +
            '<div class="input-group input-group-sm w-auto"><select class="form-select d-type">' + BI.options(TYPES) + '</select>' +
            '<button type="button" class="btn btn-success d-add"><span class="bi bi-plus-lg"></span> Widget</button></div>' +
            '<div class="btn-group btn-group-sm">' + btn('d-params', 'sliders', 'Parameters') + btn('d-share', 'share', 'Share') + btn('d-subs', 'envelope', 'Subscriptions') +
            btn('d-ds', 'database', 'Datasets') + btn('d-conns', 'plug', 'Connections') + '</div>' +
            '<div class="btn-group btn-group-sm">' + btn('d-export', 'download', 'Export') + btn('d-import', 'upload', 'Import') + btn('d-pkg', 'box-seam', 'Package', 'Download the report as a .json file') +
            btn('d-view', 'eye', 'View') + '</div>' +
            '<div class="btn-group btn-group-sm">' + btn('d-smart', 'lightning', 'Smart Create') + btn('d-folders d-admin', 'folder', 'Folders') + btn('d-usage', 'graph-up', 'Usage') +
            '<a class="btn btn-outline-secondary" href="' + url('Help') + '" target="_blank"><span class="bi bi-question-circle"></span></a></div></div>' +
            '<div class="d-flex flex-wrap gap-2 align-items-center mb-2 small">' +
            '<input class="form-control form-control-sm d-desc" style="width:240px" placeholder="Description">' +
            '<label>Connection <select class="form-select form-select-sm d-inline-block w-auto d-conn"></select></label>' +
            '<label>Folder <select class="form-select form-select-sm d-inline-block w-auto d-folder"></select></label>' +
            '<label>Look <select class="form-select form-select-sm d-inline-block w-auto d-look">' + BI.options(BI.looks) + '</select></label>' +
            '<label>Palette <select class="form-select form-select-sm d-inline-block w-auto d-palette">' + BI.options(Object.keys(BI.palettes)) + '</select></label>' +
            '<label>PDF <select class="form-select form-select-sm d-inline-block w-auto d-pdf">' + BI.options(['landscape', 'portrait']) + '</select></label>' +
            '<label>Auto-refresh <select class="form-select form-select-sm d-inline-block w-auto d-refresh">' +
            BI.options([['0', 'off'], ['30', '30 s'], ['60', '1 min'], ['300', '5 min'], ['900', '15 min']]) + '</select></label>' +
            '<span class="text-muted d-status ms-auto"></span></div>' +
            '<div class="bis-canvas"><div class="grid-stack"></div></div>');
        grid = GridStack.init({ cellHeight: 70, margin: 6, float: false, draggable: { handle: '.bis-w-head' } }, $root.find('.grid-stack')[0]);
        $root.on('change', '.d-look, .d-palette, .d-pdf, .d-refresh', function () {
            settings = { look: $root.find('.d-look').val(), palette: $root.find('.d-palette').val(), pdf: $root.find('.d-pdf').val(), refresh: +$root.find('.d-refresh').val() };
            BI.applyLook($root.find('.bis-canvas'), settings);
            widgets.forEach(draw);
        });
        $root.on('click', '.d-new', function () { location.href = url('Builder'); });
        $root.on('click', '.d-open', function () { BI.folders.openReport({ builderUrl: url('Builder'), viewerUrl: url('Viewer'), folders: folders }); });
        $root.on('click', '.d-save', save);
        $root.on('click', '.d-dup', function () {
            if (needSaved()) BI.api('bi.dashboard.duplicate', { dashboardId: dash.DashboardId }).done(function (r) { if (r.dashboardId) location.href = url('Builder') + '?id=' + r.dashboardId; });
        });
        $root.on('click', '.d-del', function () {
            if (needSaved() && confirm('Delete this report, its widgets, parameters, drill-downs and links?'))
                BI.api('bi.dashboard.delete', { dashboardId: dash.DashboardId }).done(function () { location.href = url('Reports'); });
        });
        $root.on('click', '.d-add', function () {
            var w = { WidgetId: 0, WidgetType: $root.find('.d-type').val(), Title: 'New widget', ConnectionId: null, QueryText: '', ChartConfigJson: '{}' };
            add(w, { width: 6, height: 4, autoPosition: true });
            editor(w);
        });
        $root.on('click', '.d-params', params);
        $root.on('click', '.d-share', share);
        $root.on('click', '.d-subs', function () { BI.subs.open({ dashboardId: dash.DashboardId, widgets: widgets.filter(function (w) { return w.WidgetId; }) }); });
        $root.on('click', '.d-ds', function () { BI.datasets.open({ connections: conns, uploadUrl: url('UploadDataFile'), onChange: loadLists }); });
        $root.on('click', '.d-conns', connections);
        $root.on('click', '.d-export', exportReport);
        $root.on('click', '.d-import', importReport);
        $root.on('click', '.d-pkg', function () { if (needSaved()) location.href = url('ExportPackage') + '?dashboardId=' + dash.DashboardId; });
        $root.on('click', '.d-view', function () { if (needSaved()) window.open(url('Viewer') + '?id=' + dash.DashboardId, '_blank'); });
        $root.on('click', '.d-smart', smart);
        $root.on('click', '.d-folders', function () { BI.folders.manage(function (list) { folders = list; }); });
        $root.on('click', '.d-usage', function () { BI.usage.open(dash.DashboardId); });
    }

    function needSaved() {
        if (!dash.DashboardId) alert('Save the report first.');
        return !!dash.DashboardId;
    }
    function smart() { BI.wizard.open({ connections: conns, folderId: homeId(), builderUrl: url('Builder') }); }

    // ---------- the report ----------
    function fresh() {
        dash = { DashboardId: 0, Title: 'New report', FolderId: homeId() };
        show();
    }

    function load(id) {
        BI.api('bi.dashboard.get', { dashboardId: id }).done(function (r) {
            dash = r.dashboard || { DashboardId: 0 };
            widgets = r.widgets || [];
            deleted = [];
            BI.api('bi.notes.list', { dashboardId: id }).done(function (n) { notes = n || []; show(); });
        });
    }

    function show() {
        settings = BI.json(dash.ReportSettingsJson);
        $root.find('.d-title').val(dash.Title || '');
        $root.find('.d-desc').val(dash.Description || '');
        $root.find('.d-conn').val(String(dash.ConnectionId || 0));
        $root.find('.d-folder').val(String(dash.FolderId || homeId()));
        $root.find('.d-look').val(settings.look || 'modern');
        $root.find('.d-palette').val(settings.palette || 'default');
        $root.find('.d-pdf').val(settings.pdf || 'landscape');
        $root.find('.d-refresh').val(String(settings.refresh || 0));
        BI.applyLook($root.find('.bis-canvas'), settings);
        $root.find('.d-status').text(dash.DashboardId ? 'Report ' + dash.DashboardId + (dash.ModifiedText ? ', saved ' + dash.ModifiedText : '') : 'Not saved yet');
        grid.removeAll();
        var list = widgets;
        widgets = [];
        list.forEach(function (w) {
            var l = BI.json(w.LayoutJson);
            add(w, l.w ? { x: l.x, y: l.y, width: l.w, height: l.h } : { width: 6, height: 4, autoPosition: true });
        });
    }

    function add(w, pos) {
        w._key = ++seq;
        widgets.push(w);
        var el = grid.addWidget('<div class="grid-stack-item"><div class="grid-stack-item-content bis-widget" data-key="' + w._key + '">' +
            '<div class="bis-w-head"><span class="bis-w-title"></span><span class="bis-w-tools">' +
            '<a href="#" class="bis-w-edit" title="Edit"><span class="bi bi-pencil"></span></a> ' +
            '<a href="#" class="bis-w-remove" title="Remove"><span class="bi bi-x-lg"></span></a></span></div>' +
            '<div class="bis-w-body"></div></div></div>', pos);
        var $c = $(el).find('.bis-widget');
        $c.find('.bis-w-edit').on('click', function (e) { e.preventDefault(); editor(w); });
        $c.find('.bis-w-remove').on('click', function (e) {
            e.preventDefault();
            if (!confirm('Remove this widget?')) return;
            if (w.WidgetId) deleted.push(w.WidgetId);
            widgets.splice(widgets.indexOf(w), 1);
            grid.removeWidget(el);
        });
        draw(w);
    }

    // Runs a widget as the designer sees it: its file, its dataset or its query.
    function run(w, extra) {
        var cfg = cfgOf(w), body = $.extend({ dashboardId: dash.DashboardId, params: {}, limit: 500, dataOps: cfg.dataOps || null }, extra || {});
        if (cfg.fileSource) return BI.api('bi.file.run', $.extend(body, cfg.fileSource));
        return BI.api('bi.widget.execute', $.extend(body, {
            connectionId: w.ConnectionId || +$root.find('.d-conn').val() || 0, sql: w.QueryText || '', datasetId: w.DatasetId || 0
        }));
    }

    function draw(w) {
        var $c = $root.find('.bis-widget[data-key=' + w._key + ']'), $body = $c.find('.bis-w-body');
        $c.find('.bis-w-title').text(w.Title || '');
        var opts = { palette: settings.palette, notes: notes };
        if (NO_QUERY.indexOf(w.WidgetType) >= 0) { BI.render($body, w, null, opts); return; }
        var cfg = cfgOf(w);
        if (!cfg.fileSource && !w.DatasetId && !(w.QueryText || '').trim()) { $body.html('<p class="text-muted small">No query yet: edit the widget.</p>'); return; }
        $body.html('<p class="text-muted small">Running...</p>');
        run(w).done(function (res) {
            w._cols = res.Columns || w._cols;
            var labels = BI.render($body, w, res, opts);
            if (dash.DashboardId) BI.insight.panel($body, labels, notes, {
                save: function (n) {
                    BI.api('bi.notes.save', $.extend({ dashboardId: dash.DashboardId }, n)).done(function (r) { if (r.error) alert(r.error); else reloadNotes(); });
                },
                del: function (id) { BI.api('bi.notes.delete', { dashboardId: dash.DashboardId, id: id }).done(function (r) { if (r.error) alert(r.error); else reloadNotes(); }); }
            });
        });
    }
    function reloadNotes() {
        BI.api('bi.notes.list', { dashboardId: dash.DashboardId }).done(function (n) { notes = n || []; widgets.forEach(draw); });
    }

    function save() {
        var items = grid.engine.nodes.slice().sort(function (a, b) { return a.y - b.y || a.x - b.x; });
        var body = {
            dashboardId: dash.DashboardId, title: $root.find('.d-title').val(), description: $root.find('.d-desc').val(),
            connectionId: +$root.find('.d-conn').val(), folderId: +$root.find('.d-folder').val(), layoutJson: dash.LayoutJson || null,
            reportSettingsJson: JSON.stringify(settings),
            widgets: items.map(function (n, i) {
                var w = widgets.filter(function (x) { return x._key === +$(n.el).find('.bis-widget').data('key'); })[0];
                return {
                    widgetId: w.WidgetId, widgetType: w.WidgetType, title: w.Title, queryText: w.QueryText, connectionId: w.ConnectionId || 0,
                    datasetId: w.DatasetId || 0, layoutJson: JSON.stringify({ x: n.x, y: n.y, w: n.width, h: n.height }),
                    chartConfigJson: w.ChartConfigJson, customScriptJS: w.CustomScriptJS || null, sortOrder: i
                };
            })
        };
        var gone = deleted.map(function (id) { return BI.api('bi.widget.delete', { dashboardId: dash.DashboardId, widgetId: id }); });
        $.when.apply($, gone).done(function () {
            BI.api('bi.dashboard.save', body).done(function (r) {
                if (r.error) { alert(r.error); return; }
                history.replaceState(null, '', url('Builder') + '?id=' + r.dashboardId);
                $root.find('.d-status').text('Saved.');
                load(r.dashboardId);
            });
        });
    }

    function exportReport() {
        if (!needSaved()) return;
        BI.api('bi.report.export', { dashboardId: dash.DashboardId }).done(function (env) {
            if (env.error) { alert(env.error); return; }
            var a = document.createElement('a');
            a.href = URL.createObjectURL(new Blob([JSON.stringify(env, null, 2)], { type: 'application/json' }));
            a.download = (dash.Title || 'report').replace(/[^A-Za-z0-9_-]+/g, '_') + '.json';
            document.body.appendChild(a); a.click(); a.remove();
        });
    }

    function importReport() {
        var $m = BI.dialog('Import a report', '<div class="row g-2"><div class="col-12"><input type="file" accept=".json" class="form-control form-control-sm i-file"></div>' +
            '<div class="col-md-4"><label class="form-label small">As</label><select class="form-select form-select-sm i-mode">' +
            BI.options([['new', 'a new report'], ['replace', 'a replacement of this report']], 'new') + '</select></div>' +
            '<div class="col-md-4"><label class="form-label small">Folder</label><select class="form-select form-select-sm i-folder">' +
            BI.options(folders.map(function (f) { return [f.FolderId, f.Name]; }), dash.FolderId || homeId()) + '</select></div>' +
            '<div class="col-md-4"><label class="form-label small">Title (empty: as exported)</label><input class="form-control form-control-sm i-title"></div></div>', [{
                text: 'Import', click: function () {
                    var f = $m.find('.i-file')[0].files[0];
                    if (!f) { alert('Choose an exported .json file.'); return; }
                    var replace = $m.find('.i-mode').val() === 'replace' && dash.DashboardId;
                    f.text().then(function (text) {
                        BI.api('bi.report.import', { folderId: +$m.find('.i-folder').val(), title: $m.find('.i-title').val() || null, report: BI.json(text, null) }).done(function (r) {
                            if (r.error) { alert(r.error); return; }
                            var go = function () { location.href = url('Builder') + '?id=' + r.dashboardId; };
                            if (replace) BI.api('bi.dashboard.delete', { dashboardId: dash.DashboardId }).done(go); else go();
                        });
                    });
                }
            }]);
    }

    // ---------- one widget ----------
    function editor(w) {
        var cfg = cfgOf(w), src = cfg.fileSource ? 'file' : (w.DatasetId ? 'dataset' : 'query');
        var $m = BI.dialog('Widget', '<div class="row g-2">' +
            '<div class="col-md-3"><label class="form-label small">Type</label><select class="form-select form-select-sm e-type">' + BI.options(TYPES, w.WidgetType) + '</select></div>' +
            '<div class="col-md-5"><label class="form-label small">Title</label><input class="form-control form-control-sm e-title"></div>' +
            '<div class="col-md-4 e-q"><label class="form-label small">Data from</label><select class="form-select form-select-sm e-src">' +
            BI.options([['query', 'a query'], ['dataset', 'a shared dataset'], ['file', 'a data file']], src) + '</select></div>' +
            '<div class="col-md-6 e-q e-s-query"><label class="form-label small">Connection</label><select class="form-select form-select-sm e-conn">' + connOptions(w.ConnectionId) + '</select></div>' +
            '<div class="col-md-6 e-q e-s-dataset"><label class="form-label small">Dataset</label><select class="form-select form-select-sm e-ds">' +
            BI.options([['0', '(choose)']].concat(datasets.map(function (d) { return [d.DatasetId, d.Name]; })), w.DatasetId || 0) + '</select></div>' +
            '<div class="col-12 e-q e-s-query"><label class="form-label small">Query (report parameters as @Name)</label><textarea class="e-sql"></textarea></div>' +
            '<div class="col-md-5 e-q e-s-file"><label class="form-label small">Data file</label><input type="file" class="form-control form-control-sm e-file"><div class="small e-file-name"></div></div>' +
            '<div class="col-md-4 e-q e-s-file"><label class="form-label small">Delimiter</label><select class="form-select form-select-sm e-delim">' + BI.options(BI.datasets.delimiters, (cfg.fileSource || {}).delimiter || 'auto') + '</select></div>' +
            '<div class="col-md-3 e-q e-s-file pt-4 small"><label><input type="checkbox" class="e-header"> Header row</label></div>' +
            '<div class="col-12"><hr class="my-1"><b class="small">Chart settings</b></div>' +
            '<div class="col-md-3 e-chart"><label class="form-label small">Label column</label><select class="form-select form-select-sm e-label"></select></div>' +
            '<div class="col-md-3 e-chart"><label class="form-label small">Value columns</label><select multiple class="form-select form-select-sm e-values" size="3"></select></div>' +
            '<div class="col-md-2 e-chart"><label class="form-label small">Aggregation</label><select class="form-select form-select-sm e-agg">' +
            BI.options([['', '(none)'], 'sum', 'avg', 'count', 'countDistinct', 'min', 'max'], cfg.agg || '') + '</select></div>' +
            '<div class="col-md-2 e-t e-t-matrix e-t-heatmap"><label class="form-label small">Across column</label><select class="form-select form-select-sm e-series"></select></div>' +
            '<div class="col-md-2 e-t e-t-kpi"><label class="form-label small">KPI shows</label><select class="form-select form-select-sm e-kpimode">' + BI.options([['total', 'the total'], ['latest', 'the latest value']], cfg.kpiMode || 'total') + '</select></div>' +
            '<div class="col-md-2 e-t e-t-kpi"><label class="form-label small">Better when</label><select class="form-select form-select-sm e-kpibetter">' + BI.options([['higher', 'higher'], ['lower', 'lower']], cfg.kpiBetter || 'higher') + '</select></div>' +
            '<div class="col-md-2 e-t e-t-gauge"><label class="form-label small">Gauge maximum</label><input type="number" class="form-control form-control-sm e-max"></div>' +
            '<div class="col-12 e-t e-t-text"><label class="form-label small">Text</label><textarea class="form-control form-control-sm e-text" rows="4"></textarea></div>' +
            '<div class="col-md-5 e-t e-t-image"><label class="form-label small">Image address</label><input class="form-control form-control-sm e-img"></div>' +
            '<div class="col-md-3 e-t e-t-image"><label class="form-label small">or upload</label><input type="file" accept="image/*" class="form-control form-control-sm e-img-file"></div>' +
            '<div class="col-md-2 e-t e-t-image"><label class="form-label small">Fit</label><select class="form-select form-select-sm e-fit">' + BI.options(['contain', 'cover', 'fill'], cfg.imageFit || 'contain') + '</select></div>' +
            '<div class="col-md-2 e-t e-t-image"><label class="form-label small">Position</label><select class="form-select form-select-sm e-pos">' + BI.options(['center', 'right', 'bottom', 'top', 'left'], cfg.imagePos || 'center') + '</select></div>' +
            '<div class="col-md-6 e-q"><label class="form-label small">Calculated columns, one a line: Name = [column] * 2</label><textarea class="form-control form-control-sm font-monospace e-calcs" rows="2"></textarea></div>' +
            '<div class="col-md-6 e-q"><div class="e-ops"></div></div>' +
            '<div class="col-12 e-q"><hr class="my-1"><b class="small">Drill-downs</b><div class="e-drill"></div></div>' +
            '<div class="col-12"><hr class="my-1"><div class="e-preview bis-preview"></div></div></div>', [
            { text: 'Preview', cls: 'btn-outline-primary', click: function () { preview(); } },
            { text: 'Apply', click: function () { apply(); draw(w); $m.close(); } }], 'modal-xl');

        $m.find('.e-title').val(w.Title || '');
        $m.find('.e-header').prop('checked', cfg.fileSource ? !!cfg.fileSource.hasHeader : true);
        $m.find('.e-file-name').text(cfg.fileSource ? cfg.fileSource.fileName : '');
        $m.find('.e-max').val(cfg.max || '');
        $m.find('.e-text').val(cfg.text || '');
        $m.find('.e-img').val(cfg.imageUrl || '');
        $m.find('.e-calcs').val((cfg.calcs || []).map(function (c) { return c.name + ' = ' + c.expr; }).join('\n'));
        $m.find('.e-sql').val(w.QueryText || '');
        var cm = CodeMirror.fromTextArea($m.find('.e-sql')[0], { mode: 'text/x-sql', lineNumbers: true });
        $m.on('shown.bs.modal', function () { cm.refresh(); });
        var ops = BI.dataops.editor($m.find('.e-ops'), cfg.dataOps, w._cols);
        var fileName = cfg.fileSource ? cfg.fileSource.fileName : null;
        BI.drill.editor($m.find('.e-drill'), { dashboardId: dash.DashboardId, widgetId: w.WidgetId, connections: conns, reports: reports, columns: w._cols });

        function columns(cols) {
            $m.find('.e-label').html(BI.options([''].concat(cols), cfg.labelCol || ''));
            $m.find('.e-series').html(BI.options([''].concat(cols), cfg.seriesCol || ''));
            $m.find('.e-values').html(BI.options(cols)).val(cfg.valueCols || []);
        }
        function toggle() {
            var t = $m.find('.e-type').val(), s = $m.find('.e-src').val(), q = NO_QUERY.indexOf(t) < 0;
            $m.find('.e-q').toggle(q);
            $m.find('.e-s-query, .e-s-dataset, .e-s-file').hide();
            if (q) $m.find('.e-s-' + s).show();
            $m.find('.e-chart').toggle(q && t !== 'table');
            $m.find('.e-t').hide();
            $m.find('.e-t-' + t).show();
            cm.refresh();
        }
        function apply() {
            var t = $m.find('.e-type').val(), s = $m.find('.e-src').val();
            var calcs = $m.find('.e-calcs').val().split('\n').map(function (l) {
                var i = l.indexOf('=');
                return i > 0 ? { name: l.substring(0, i).trim(), expr: l.substring(i + 1).trim() } : null;
            }).filter(Boolean);
            cfg = { dataOps: ops.get() || undefined, calcs: calcs.length ? calcs : undefined };
            if (s === 'file' && fileName) cfg.fileSource = { fileName: fileName, delimiter: $m.find('.e-delim').val(), hasHeader: $m.find('.e-header').is(':checked') };
            if (t !== 'table') {
                cfg.labelCol = $m.find('.e-label').val() || undefined;
                cfg.valueCols = $m.find('.e-values').val() || undefined;
                cfg.agg = $m.find('.e-agg').val() || undefined;
            }
            if (t === 'matrix' || t === 'heatmap') cfg.seriesCol = $m.find('.e-series').val() || undefined;
            if (t === 'kpi') { cfg.kpiMode = $m.find('.e-kpimode').val(); cfg.kpiBetter = $m.find('.e-kpibetter').val(); }
            if (t === 'gauge') cfg.max = +$m.find('.e-max').val() || undefined;
            if (t === 'text') cfg.text = $m.find('.e-text').val();
            if (t === 'image') { cfg.imageUrl = $m.find('.e-img').val(); cfg.imageFit = $m.find('.e-fit').val(); cfg.imagePos = $m.find('.e-pos').val(); }
            w.WidgetType = t;
            w.Title = $m.find('.e-title').val();
            w.QueryText = s === 'query' ? cm.getValue() : '';
            w.ConnectionId = s === 'query' ? (+$m.find('.e-conn').val() || null) : null;
            w.DatasetId = s === 'dataset' ? (+$m.find('.e-ds').val() || null) : null;
            w.ChartConfigJson = JSON.stringify(cfg);
        }
        function preview() {
            apply();
            if (NO_QUERY.indexOf(w.WidgetType) >= 0) { BI.render($m.find('.e-preview'), w, null, { palette: settings.palette }); return; }
            run(w).done(function (res) {
                if (res.Columns && res.Columns.length) { w._cols = res.Columns; columns(BI.expr.apply(res, cfg.calcs).Columns); }
                var $p = $m.find('.e-preview').empty();
                BI.render($('<div style="height:260px"></div>').appendTo($p), w, res, { palette: settings.palette });
                if (w.WidgetType !== 'table' && !res.ErrorMessage) BI.render($('<div class="mt-2"></div>').appendTo($p), { WidgetType: 'table' }, res);
            });
        }
        $m.find('.e-type, .e-src').on('change', toggle);
        $m.find('.e-file').on('change', function () {
            if (this.files.length) BI.datasets.upload(this.files[0], url('UploadDataFile')).done(function (n) { fileName = n; $m.find('.e-file-name').text(n); });
        });
        $m.find('.e-img-file').on('change', function () {
            if (!this.files.length) return;
            var fd = new FormData();
            fd.append('file', this.files[0]);
            $.ajax({ url: url('UploadImage'), method: 'POST', data: fd, processData: false, contentType: false }).done(function (r) {
                if (r.error) alert(r.error); else $m.find('.e-img').val(r.url);
            });
        });
        columns(w._cols || []);
        toggle();
    }

    // ---------- parameters ----------
    function params() {
        if (!needSaved()) return;
        var $m = BI.dialog('Parameters', '<div class="p-list"></div><hr><div class="p-form"></div>', [], 'modal-xl');
        function load() {
            BI.api('bi.param.list', { dashboardId: dash.DashboardId }).done(function (list) {
                $m.find('.p-list').html('<table class="table table-sm"><thead><tr><th>Name</th><th>Label</th><th>Type</th><th>Default</th><th>Lookup</th><th></th></tr></thead><tbody>' +
                    (list || []).map(function (p) {
                        return '<tr><td>@' + BI.esc(p.ParamName) + '</td><td>' + BI.esc(p.Label) + '</td><td>' + BI.esc(p.DataType) + (p.AllowMultiple ? ' (many)' : '') + '</td><td>' + BI.esc(p.DefaultValue) +
                            '</td><td>' + (p.SqlQueryForLookup ? 'yes' : '') + '</td><td class="text-end"><button type="button" class="btn btn-sm btn-outline-primary py-0 p-edit" data-id="' + p.ParamId + '">Edit</button> ' +
                            '<button type="button" class="btn btn-sm btn-outline-danger py-0 p-del" data-id="' + p.ParamId + '">Delete</button></td></tr>';
                    }).join('') + '</tbody></table><button type="button" class="btn btn-sm btn-outline-secondary p-new">+ Parameter</button>');
                $m.find('.p-new').on('click', function () { form({ DataType: 'string', SortOrder: (list || []).length }); });
                $m.find('.p-edit').on('click', function () { var id = $(this).data('id'); form(list.filter(function (p) { return p.ParamId === id; })[0]); });
                $m.find('.p-del').on('click', function () { BI.api('bi.param.delete', { dashboardId: dash.DashboardId, paramId: $(this).data('id') }).done(load); });
            });
        }
        function form(p) {
            var $f = $m.find('.p-form').html('<div class="row g-2">' +
                '<div class="col-md-3"><label class="form-label small">Name (@Name in queries)</label><input class="form-control form-control-sm" name="paramName"></div>' +
                '<div class="col-md-3"><label class="form-label small">Label</label><input class="form-control form-control-sm" name="label"></div>' +
                '<div class="col-md-2"><label class="form-label small">Type</label><select class="form-select form-select-sm" name="dataType">' + BI.options(['string', 'int', 'decimal', 'date', 'datetime', 'bool'], p.DataType) + '</select></div>' +
                '<div class="col-md-2"><label class="form-label small">Default</label><input class="form-control form-control-sm" name="defaultValue"></div>' +
                '<div class="col-md-2"><label class="form-label small">Order</label><input type="number" class="form-control form-control-sm" name="sortOrder"></div>' +
                '<div class="col-md-4"><label class="form-label small">Lookup connection</label><select class="form-select form-select-sm" name="lookupConnectionId">' + connOptions(p.LookupConnectionId, '(no lookup)') + '</select></div>' +
                '<div class="col-md-8"><label class="form-label small">Lookup query (value, label)</label><input class="form-control form-control-sm font-monospace" name="sqlQueryForLookup"></div>' +
                '<div class="col-md-6 small"><label class="me-3"><input type="checkbox" name="isRequired"> Required</label><label><input type="checkbox" name="allowMultiple"> Many values</label></div>' +
                '<div class="col-md-6 text-end"><button type="button" class="btn btn-sm btn-outline-secondary p-test">Try the lookup</button> ' +
                '<button type="button" class="btn btn-sm btn-primary p-save">Save parameter</button></div><div class="col-12 p-values small"></div></div>');
            $f.find('[name=paramName]').val(p.ParamName || '');
            $f.find('[name=label]').val(p.Label || '');
            $f.find('[name=defaultValue]').val(p.DefaultValue || '');
            $f.find('[name=sortOrder]').val(p.SortOrder || 0);
            $f.find('[name=sqlQueryForLookup]').val(p.SqlQueryForLookup || '');
            $f.find('[name=isRequired]').prop('checked', !!p.IsRequired);
            $f.find('[name=allowMultiple]').prop('checked', !!p.AllowMultiple);
            $f.find('.p-test').on('click', function () {
                BI.api('bi.param.lookup', { connectionId: +$f.find('[name=lookupConnectionId]').val(), sql: $f.find('[name=sqlQueryForLookup]').val() }).done(function (items) {
                    var $s = $('<select class="form-select form-select-sm w-auto"></select>');
                    $f.find('.p-values').text((items || []).length + ' value(s): ').append($s);
                    if ($f.find('[name=allowMultiple]').is(':checked')) BI.multiselect.build($s, items || [], []);
                    else $s.html(BI.options((items || []).map(function (i) { return [i.Value, i.Label]; })));
                });
            });
            $f.find('.p-save').on('click', function () {
                var body = { dashboardId: dash.DashboardId, paramId: p.ParamId || 0 };
                $f.find('[name]').each(function () { body[this.name] = this.type === 'checkbox' ? this.checked : $(this).val(); });
                BI.api('bi.param.save', body).done(function (r) { if (r.error) alert(r.error); else { $f.empty(); load(); } });
            });
        }
        load();
    }

    // ---------- share links ----------
    function share() {
        if (!needSaved()) return;
        var $m = BI.dialog('Share by link', '<div class="s-list"></div><hr><div class="row g-2">' +
            '<div class="col-md-4"><label class="form-label small">Name</label><input class="form-control form-control-sm s-label"></div>' +
            '<div class="col-md-2"><label class="form-label small">Expires in days (0 never)</label><input type="number" min="0" value="0" class="form-control form-control-sm s-days"></div>' +
            '<div class="col-md-3"><label class="form-label small">Passcode (optional)</label><input class="form-control form-control-sm s-pass"></div>' +
            '<div class="col-md-3 pt-4 small"><label><input type="checkbox" class="s-export"> Allow export</label></div></div><div class="s-new small mt-2"></div>',
            [{ text: 'Create link', click: function () {
                BI.api('bi.share.create', { dashboardId: dash.DashboardId, label: $m.find('.s-label').val(), expiryDays: +$m.find('.s-days').val(),
                    passcode: $m.find('.s-pass').val(), allowExport: $m.find('.s-export').is(':checked') }).done(function (r) {
                    if (r.error) { alert(r.error); return; }
                    $m.find('.s-new').html('New link: <a target="_blank"></a>').find('a').attr('href', r.Url).text(r.Url);
                    load();
                });
            } }], 'modal-xl');
        function load() {
            BI.api('bi.share.list', { dashboardId: dash.DashboardId }).done(function (list) {
                $m.find('.s-list').html('<table class="table table-sm"><thead><tr><th>Name</th><th>Link</th><th>Expires</th><th>Views</th><th></th></tr></thead><tbody>' +
                    (list || []).map(function (s) {
                        return '<tr' + (s.IsRevoked || s.IsExpired ? ' class="text-muted"' : '') + '><td>' + BI.esc(s.Label || '(unnamed)') + (s.HasPasscode ? ' <span class="bi bi-lock-fill"></span>' : '') +
                            (s.IsRevoked ? ' (revoked)' : s.IsExpired ? ' (expired)' : '') + '</td><td class="small text-break">' + BI.esc(s.Url) + '</td><td>' + BI.esc(s.ExpiresText || 'never') +
                            '</td><td>' + s.HitCount + '</td><td class="text-end text-nowrap"><button type="button" class="btn btn-sm btn-outline-warning py-0 s-rev" data-id="' + s.ShareId + '" data-r="' + (s.IsRevoked ? 0 : 1) + '">' +
                            (s.IsRevoked ? 'Reinstate' : 'Revoke') + '</button> <button type="button" class="btn btn-sm btn-outline-danger py-0 s-del" data-id="' + s.ShareId + '">Delete</button></td></tr>';
                    }).join('') + '</tbody></table>');
            });
        }
        $m.on('click', '.s-rev', function () { BI.api('bi.share.revoke', { shareId: $(this).data('id'), revoked: $(this).data('r') === 1 }).done(load); });
        $m.on('click', '.s-del', function () { BI.api('bi.share.delete', { shareId: $(this).data('id') }).done(load); });
        load();
    }

    // ---------- connections ----------
    function connections() {
        var $m = BI.dialog('Connections', '<div class="c-list"></div><hr><div class="c-form"></div><div class="c-msg small mt-2"></div>', [], 'modal-xl');
        function load() {
            BI.api('bi.conn.list').done(function (list) {
                $m.find('.c-list').html('<table class="table table-sm"><thead><tr><th>Name</th><th>Technology</th><th>Host</th><th>Database</th><th></th></tr></thead><tbody>' +
                    (list || []).map(function (c) {
                        return '<tr><td><span class="bi bi-circle-fill" style="color:' + BI.esc(c.Color || '#999') + '"></span> ' + BI.esc(c.Name) + '</td><td>' + BI.esc(c.Technology) + '</td><td>' +
                            BI.esc(c.Host + (c.Port ? ':' + c.Port : '')) + '</td><td>' + BI.esc(c.DefaultDatabase) + '</td><td class="text-end">' +
                            '<button type="button" class="btn btn-sm btn-outline-primary py-0 c-edit" data-id="' + c.ConnectionId + '">Edit</button> ' +
                            '<button type="button" class="btn btn-sm btn-outline-danger py-0 c-del" data-id="' + c.ConnectionId + '">Delete</button></td></tr>';
                    }).join('') + '</tbody></table><button type="button" class="btn btn-sm btn-outline-secondary c-new">+ Connection</button>');
            });
        }
        function form(c) {
            var $f = $m.find('.c-form').html('<div class="row g-2">' +
                '<div class="col-md-3"><label class="form-label small">Name</label><input class="form-control form-control-sm" name="name"></div>' +
                '<div class="col-md-3"><label class="form-label small">Technology</label><select class="form-select form-select-sm" name="technology">' + BI.options(TECHS, c.Technology || 'PostgreSQL') + '</select></div>' +
                '<div class="col-md-4"><label class="form-label small">Host</label><input class="form-control form-control-sm" name="host"></div>' +
                '<div class="col-md-2"><label class="form-label small">Port</label><input type="number" class="form-control form-control-sm" name="port"></div>' +
                '<div class="col-md-2"><label class="form-label small">Authentication</label><select class="form-select form-select-sm" name="authMode">' + BI.options([['Sql', 'User / password'], ['Integrated', 'Integrated']], c.AuthMode || 'Sql') + '</select></div>' +
                '<div class="col-md-3"><label class="form-label small">User</label><input class="form-control form-control-sm" name="username" autocomplete="off"></div>' +
                '<div class="col-md-3"><label class="form-label small">Password' + (c.HasPassword ? ' (empty: keep)' : '') + '</label><input type="password" class="form-control form-control-sm" name="password" autocomplete="new-password"></div>' +
                '<div class="col-md-3"><label class="form-label small">Database</label><input class="form-control form-control-sm" name="defaultDatabase" list="c-dbs"><datalist id="c-dbs"></datalist></div>' +
                '<div class="col-md-1"><label class="form-label small">Colour</label><input type="color" class="form-control form-control-sm form-control-color" name="color"></div>' +
                '<div class="col-md-4 pt-4 small"><label><input type="checkbox" name="useEncryption"> Encrypt</label></div>' +
                '<div class="col-md-8 text-end pt-3"><button type="button" class="btn btn-sm btn-outline-secondary c-test">Test</button> ' +
                '<button type="button" class="btn btn-sm btn-outline-secondary c-dbs">List databases</button> <button type="button" class="btn btn-sm btn-primary c-save">Save connection</button></div></div>');
            ['name', 'host', 'port', 'username', 'defaultDatabase'].forEach(function (k) { $f.find('[name=' + k + ']').val(c[k.charAt(0).toUpperCase() + k.slice(1)] || ''); });
            $f.find('[name=color]').val(c.Color || '#1b6ca8');
            $f.find('[name=useEncryption]').prop('checked', !!c.UseEncryption);
            function body() {
                var b = { connectionId: c.ConnectionId || 0 };
                $f.find('[name]').each(function () { b[this.name] = this.type === 'checkbox' ? this.checked : $(this).val(); });
                b.port = +b.port || 0;
                return b;
            }
            $f.find('.c-test').on('click', function () {
                BI.api('bi.conn.test', body()).done(function (r) { $m.find('.c-msg').text((r.Ok ? 'Connected. ' : 'Failed: ') + (r.Message || '')); });
            });
            $f.find('.c-dbs').on('click', function () {
                BI.api('bi.conn.databases', body()).done(function (r) {
                    if (r.error) { $m.find('.c-msg').text(r.error); return; }
                    $f.find('#c-dbs').html(BI.options(r.databases || []));
                    $m.find('.c-msg').text((r.databases || []).length + ' database(s): ' + (r.databases || []).join(', '));
                });
            });
            $f.find('.c-save').on('click', function () {
                BI.api('bi.conn.save', body()).done(function (r) {
                    if (r.error) { $m.find('.c-msg').text(r.error); return; }
                    c.ConnectionId = r.connectionId;
                    $m.find('.c-msg').text('Saved.');
                    load();
                    loadLists();
                });
            });
        }
        $m.on('click', '.c-new', function () { form({}); });
        $m.on('click', '.c-edit', function () { BI.api('bi.conn.get', { connectionId: $(this).data('id') }).done(form); });
        $m.on('click', '.c-del', function () {
            if (confirm('Delete this connection?')) BI.api('bi.conn.delete', { connectionId: $(this).data('id') }).done(function () { load(); loadLists(); });
        });
        load();
    }
})(window.BI, jQuery);

// The association forms of the two workflows, in HostedPage.html (InitTarget names which): the
// form fills the association page's hidden fields and clicks its OK button.
(function () {
    var params = hosted.params, el = hosted.el, content = hosted.content;

    function row(labelText, input) {
        var p = el('p');
        p.appendChild(el('label', { 'for': input.id }, labelText));
        p.appendChild(input);
        content.appendChild(p);
        return input;
    }

    function finish(values) {
        for (var name in values)
            hosted.parentField(name).value = values[name];
        hosted.parentField('OK').click();
    }

    // EsriMapsLocate (GeocodeWorkflowAssociationFormJ): the locator and the list columns feeding its
    // address fields, as the LocationFieldConfiguration in hdnLocationFieldConfiguration.
    function locate() {
        var fields = hosted.readJson('hdnSharePointListFields') || [];
        var form = hosted.locationConfigurationForm(content, fields.map(function (f) { return [f[0], f[1]]; }), { portalUrl: params.ArcGISConnection });
        var ok = content.appendChild(el('button', { type: 'button', id: 'ok' }, 'OK'));
        ok.addEventListener('click', function () {
            if (!form.isConfigured())
                return hosted.showMessage('Read the locator and choose a column for at least one address field.');
            finish({ hdnLocationFieldConfiguration: JSON.stringify(form.read()) });
        });
    }

    // AddExternalData (BCSWorkflowAssociationForm): the SQL table, its columns and the list to
    // connect it to, as the BCSWorkflowAssociationData in hdnAssociationData, and for a table
    // without locations the locator that finds them, in hdnLocationFieldConfiguration. The tables
    // and columns come from the association page's methods GetTables and GetTablesFields.
    function addExternalData() {
        var pagePath = parent.location.pathname;
        var existingTypes = (hosted.readJson('hdnBdcECTMetaData') || []).map(function (t) { return t.EntityName; });
        var listTitles = hosted.readJson('hdnSharePointListMetaData') || [];
        var tableFields = [];

        var connection = row('Connection string', el('input', { type: 'text', size: 70, id: 'DBConnString' }));
        var readTables = content.appendChild(el('button', { type: 'button', id: 'readTables' }, 'Read tables'));
        var tables = content.appendChild(el('datalist', { id: 'tableNames' }));
        var table = row('Table', el('input', { type: 'text', id: 'DBTableName', list: 'tableNames' }));
        var readColumns = content.appendChild(el('button', { type: 'button', id: 'readColumns' }, 'Read columns'));
        var columns = content.appendChild(el('datalist', { id: 'tableColumns' }));
        var idField = row('Id column', el('input', { type: 'text', id: 'IDField', list: 'tableColumns' }));
        var hasData = row('The table holds locations', el('input', { type: 'checkbox', id: 'HasData' }));
        var geometryField = row('Location column', el('input', { type: 'text', id: 'GeometryField', list: 'tableColumns' }));
        var isShapeXY = row('Keep locations as X and Y', el('input', { type: 'checkbox', id: 'IsShapeXY', checked: 'checked' }));
        content.appendChild(el('p', null, 'Columns left out:'));
        var excluded = content.appendChild(el('div', { id: 'ExcludedFields' }));
        show(existingTypes, content.appendChild(el('datalist', { id: 'contentTypes' })));
        var ectName = row('External content type', el('input', { type: 'text', id: 'ECTName', list: 'contentTypes' }));
        var listName = row('List', el('input', { type: 'text', id: 'ConnectListName' }));
        content.appendChild(el('p', null, 'For a table without locations, the locator that finds them:'));
        var locatorForm = el('div');
        content.appendChild(locatorForm);

        function show(items, datalist) {
            datalist.textContent = '';
            items.forEach(function (name) { datalist.appendChild(el('option', { value: name })); });
        }

        // A page method answers a list, or the error's message as a string.
        function call(method, args, then) {
            hosted.showMessage('');
            hosted.callPageMethod(pagePath, method, args).then(function (answer) {
                if (typeof answer == 'string')
                    hosted.showMessage(answer);
                else
                    then(answer);
            }).catch(function (e) { hosted.showMessage(e.message); });
        }

        readTables.addEventListener('click', function () {
            call('GetTables', { connectionString: connection.value }, function (names) { show(names, tables); });
        });

        var form = hosted.locationConfigurationForm(locatorForm, [], { portalUrl: params.ArcGISConnection });
        readColumns.addEventListener('click', function () {
            call('GetTablesFields', { AssociationData: { DBConnString: connection.value, DBTableName: table.value } }, function (fields) {
                tableFields = fields;
                show(fields.map(function (f) { return f.BdcDbFieldName; }), columns);
                show(fields.map(function (f) { return f.BdcDbFieldName; }), document.getElementById('columnNames'));
                excluded.textContent = '';
                fields.forEach(function (f) {
                    var label = el('label');
                    label.appendChild(el('input', { type: 'checkbox', value: f.BdcDbFieldName }));
                    label.appendChild(document.createTextNode(f.BdcDbFieldName));
                    excluded.appendChild(label);
                });
            });
        });

        var ok = content.appendChild(el('button', { type: 'button', id: 'ok' }, 'OK'));
        ok.addEventListener('click', function () {
            if (listTitles.indexOf(listName.value) >= 0)
                return hosted.showMessage('A list of this name exists.');
            if (!connection.value || !table.value || !idField.value || !ectName.value || !listName.value || (hasData.checked && !geometryField.value))
                return hosted.showMessage('Give the connection, the table, its id column, the external content type and the list' + (hasData.checked ? ', and the location column.' : '.'));
            if (!hasData.checked && !form.isConfigured())
                return hosted.showMessage('Read the locator and choose a column for at least one address field.');
            var geometry = tableFields.filter(function (f) { return f.BdcDbFieldName == geometryField.value; })[0];
            var data = {
                ECTName: ectName.value,
                UseExistECT: existingTypes.indexOf(ectName.value) >= 0,
                DBConnString: connection.value,
                DBTableName: table.value,
                IDField: idField.value,
                GeometryField: geometryField.value,
                NativeSpatialType: geometry ? geometry.BdcDbFieldType : null,
                ExcludedFields: Array.prototype.map.call(excluded.querySelectorAll('input:checked'), function (input) { return input.value; }),
                ConnectListName: listName.value,
                HasData: hasData.checked,
                IsShapeXY: isShapeXY.checked
            };
            var configuration = '';
            if (!hasData.checked) {
                var conf = form.read();
                // The connected list keeps the found point in ShapeX and ShapeY, or in Shape.
                if (isShapeXY.checked)
                    conf.CoordinateFieldsMapping = { XCoordinateFieldName: 'ShapeX', YCoordinateFieldName: 'ShapeY' };
                else
                    conf.ShapeFieldMapping = { ShapeFieldName: 'Shape', GeometryType: 1 };
                configuration = JSON.stringify(conf);
            }
            finish({ hdnAssociationData: JSON.stringify(data), hdnLocationFieldConfiguration: configuration });
        });
    }

    if (params.InitTarget == 'EsriMapsLocate')
        locate();
    else if (params.InitTarget == 'AddExternalData')
        addExternalData();
    else
        hosted.showMessage('Unknown InitTarget.');
})();
